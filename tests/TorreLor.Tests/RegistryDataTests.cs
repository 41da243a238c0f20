/*
 * Checks RegistryData against values written to the test run's own Mono registry folder. The tests
 * cover connection settings built from the default data source's ODBC entry, time-stamped messages
 * and per-database time stamps. The constructor touches TestRegistry so that the registry path is
 * set before RegistryData reads anything, which matters for the tests here that never call Set.
 */
using System;
using Common;
using Xunit;

namespace TorreLor.Tests
{
    [Collection("Registry")]
    public class RegistryDataTests
    {
        public RegistryDataTests()
        {
            TestRegistry.Open();
        }

        [Fact]
        public void ConnectionSettings()
        {
            TestRegistry.Set(TestRegistry.Hbs + "CurrentConfig", "DefaultDataSource", "HBS_Main");
            TestRegistry.Set(TestRegistry.Hbs + "CurrentConfig", "DefaultDatabase", "HBSSoftware");
            TestRegistry.Set(TestRegistry.Odbc + "HBS_Main", "Server", "dbhost");
            TestRegistry.Set(TestRegistry.Odbc + "HBS_NoServer", "Driver", "SQL Server");

            RegistryData regData = new RegistryData();
            Assert.Equal("HBSSoftware", regData.DataBase);
            Assert.Equal("dbhost", regData.DataSource);
            const string expected = "MultipleActiveResultSets=True;integrated security=SSPI;data source=dbhost;persist security info=False;";
            Assert.Equal(expected, regData.DbConnection);
            Assert.Equal(expected, regData.CurrentDbConn("HBS_Main"));
            // An ODBC data source that has a Driver but no Server value yields an empty connection
            // string rather than a failure.
            Assert.Equal("", regData.CurrentDbConn("HBS_NoServer"));
        }

        [Fact]
        public void ReadAndWriteMessages()
        {
            RegistryData regData = new RegistryData();
            regData.regPath = TestRegistry.Hbs + "Preferences\\RegistryDataTests";
            regData.writeReg("Agencies polling: 2", "HeartBeatCheck");
            // A written message reads back with a date-and-time prefix and a tab in front of it. A
            // value that was never written reads as an empty string.
            Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d:\d\d:\d\d\t Agencies polling: 2$", regData.readReg("HeartBeatCheck"));
            Assert.Equal("", regData.readReg("NotWritten"));
        }

        [Fact]
        public void TimeStampPerDatabase()
        {
            RegistryData regData = new RegistryData();
            regData.regAppKey = "Export";
            regData.dataBaseName = "AgencyTimeStamp";
            // Before any update, both the time stamp and the day fall back to 1 Jan 1840.
            Assert.Equal(new DateTime(1840, 1, 1), regData.getTimeStamp());
            Assert.Equal(new DateTime(1840, 1, 1), regData.getDay());

            regData.updateTimeStamp();
            Assert.InRange(DateTime.Now - regData.getTimeStamp(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Equal(DateTime.Today, regData.getDay());

            // Another database under the same key keeps its own stamp.
            regData.dataBaseName = "OtherAgency";
            Assert.Equal(new DateTime(1840, 1, 1), regData.getTimeStamp());
        }
    }
}
