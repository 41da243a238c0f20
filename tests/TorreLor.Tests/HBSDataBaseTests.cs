using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Common;
using Xunit;

namespace TorreLor.Tests
{
    /// <summary>
    /// Runs against the SQL Server stand-in that stubs/up.sh starts, whose databases are the
    /// SQLite files in SQLSERVER_DATA.
    /// </summary>
    [Collection("Registry")]
    public class HBSDataBaseTests
    {
        /// <summary>
        /// This string holds no catalog. CreateDatabase appends "initial catalog=" to it, and it
        /// ends in ';' so that the append stays well formed. FindAgencies expects each agency to
        /// get exactly this string back as dbConnect.
        /// </summary>
        const string Connection = "MultipleActiveResultSets=True;integrated security=SSPI;data source=localhost;persist security info=False;";

        /// <summary>Makes an empty database, then runs the schema and inserts the rows through SqlClient.</summary>
        internal static void CreateDatabase(string name, string schema, string insert = null, params object[][] rows)
        {
            File.WriteAllBytes(Path.Combine(Environment.GetEnvironmentVariable("SQLSERVER_DATA"), name + ".db"), new byte[0]);
            using (SqlConnection conn = new SqlConnection(Connection + "initial catalog=" + name))
            {
                conn.Open();
                // The schema file comes from the Schema folder beside the test assembly and runs
                // as a single batch.
                new SqlCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema", schema)), conn).ExecuteNonQuery();
                foreach (object[] row in rows)
                {
                    // The insert runs once for each row, with the row's values bound in order as
                    // @p0, @p1 and so on. With no rows, the insert text may be null because it is
                    // never used.
                    SqlCommand cmd = new SqlCommand(insert, conn);
                    for (int i = 0; i < row.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, row[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        internal static void SetSoftwareDatabase(string name)
        {
            TestRegistry.Set(TestRegistry.Hbs + "CurrentConfig", "DefaultDataSource", "HBS_Software");
            TestRegistry.Set(TestRegistry.Hbs + "CurrentConfig", "DefaultDatabase", name);
            TestRegistry.Set(TestRegistry.Odbc + "HBS_Software", "Server", "localhost");
        }

        [Fact]
        public void FindAgencies()
        {
            SetSoftwareDatabase("Find_Software");
            TestRegistry.Set(TestRegistry.Odbc + "HBS_AgencyA", "Server", "localhost");
            TestRegistry.Set(TestRegistry.Odbc + "HBS_AgencyB", "Server", "localhost");
            TestRegistry.Set(TestRegistry.Odbc + "HBS_NoServer", "Driver", "SQL Server");
            const string company = "insert into Sys_Company values (@p0, @p1, @p2, @p3)";
            // Find_B's database name carries a trailing space and Find_A's folder value is padded,
            // so the assertions below expect both to be trimmed.
            CreateDatabase("Find_Software", "Sys_Company.sql", company,
                new object[] { 1, "Agency A", "HBS_AgencyA", "Find_A" },
                new object[] { 2, "Agency B", "HBS_AgencyB", "Find_B " },
                new object[] { 3, "No server", "HBS_NoServer", "Find_C" },
                new object[] { 4, "Empty folder", "HBS_AgencyA", "Find_D" });
            const string system = "insert into Sys_System values (@p0, @p1)";
            CreateDatabase("Find_A", "Sys_System.sql", system, new object[] { "sClinicalFolder", " /data/a " }, new object[] { "sExportFolder", "/data/x" });
            CreateDatabase("Find_B", "Sys_System.sql", system, new object[] { "sClinicalFolder", "/data/b" });
            CreateDatabase("Find_C", "Sys_System.sql", system, new object[] { "sClinicalFolder", "/data/c" });
            CreateDatabase("Find_D", "Sys_System.sql", system, new object[] { "sClinicalFolder", "" });

            HBSDataBase hbsData = new HBSDataBase();
            Collection<HBSSystem> agencies = new Collection<HBSSystem>();
            // While sysValue is unset, no agency counts as found.
            Assert.Equal(0, hbsData.findAgencies(ref agencies));

            hbsData.sysValue = "sClinicalFolder";
            // Two of the four companies qualify. Find_C is dropped because its data source
            // HBS_NoServer has no Server value, and Find_D is dropped because its folder is empty.
            Assert.Equal(2, hbsData.findAgencies(ref agencies));
            HBSSystem[] found = agencies.OrderBy(a => a.dbName).ToArray();
            Assert.Equal(new[] { "Find_A", "Find_B" }, found.Select(a => a.dbName));
            // Assert.Single shows that systemList holds only the requested key, although Find_A
            // also has an sExportFolder row.
            Assert.Equal("/data/a", Assert.Single(found[0].systemList, s => s.Key == "sClinicalFolder").Value);
            Assert.Equal("/data/b", found[1].systemList["sClinicalFolder"]);
            Assert.Equal(Connection, found[0].dbConnect);

            // Each agency keeps a connection of its own, still open to its database.
            Assert.NotSame(found[0].sqlDbConnection, found[1].sqlDbConnection);
            foreach (HBSSystem agency in found)
            {
                Assert.Equal(ConnectionState.Open, agency.sqlDbConnection.State);
                // Reading the folder back through each agency's own connection shows that the
                // connection is on that agency's database. Trim is needed because Find_A stored "
                // /data/a " with spaces.
                Assert.Equal(agency.systemList["sClinicalFolder"], new SqlCommand("select Text from Sys_System where Description = 'sClinicalFolder'", agency.sqlDbConnection).ExecuteScalar().ToString().Trim());
            }
        }

        [Fact]
        public void ValidateTable()
        {
            CreateDatabase("Tables_Software", "Sys_Company.sql");
            CreateDatabase("Tables_Agency", "Sys_System.sql");
            HBSDataBase hbsData = new HBSDataBase();
            // The HBSDataBase connection is opened on the software database, while validateTable
            // is handed the agency database by name.
            hbsData.SQLConnect(ref hbsData.sqlDbConnection, Connection, "Tables_Software");

            const string create = "CREATE TABLE Telephony (VisitID int, Phone nvarchar(20))";
            Assert.True(hbsData.validateTable("Tables_Agency", "Telephony", create));
            // Running the CREATE again would fail: the table exists and is left alone.
            Assert.True(hbsData.validateTable("Tables_Agency", "Telephony", create));
            Assert.Null(hbsData.errorMsg);

            // A malformed CREATE makes validateTable return false and sets errorMsg with the
            // method's prefix.
            Assert.False(hbsData.validateTable("Tables_Agency", "Broken", "CREATE TABLE Broken ("));
            Assert.StartsWith("HBSDataBase:validateTable, ", hbsData.errorMsg);
        }
    }
}
