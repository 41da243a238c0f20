/*
 * Exercises the static Utility helpers, one area per test: log writing and file moves, XML
 * reading, date conversion and validation, date-range bookkeeping, and string helpers. The file
 * tests work in folders named from a new Guid, so they share no files with each other or with
 * earlier runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Common;
using Xunit;

namespace TorreLor.Tests
{
    public class UtilityTests
    {
        static string NewDir()
        {
            // The trailing separator lets callers append file names by plain concatenation.
            return Path.Combine(Path.GetTempPath(), "torrelor-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        }

        [Fact]
        public void LogAndFiles()
        {
            // The logs folder is never created here, so writeLog has to create it before the file
            // can be read back.
            string dir = NewDir() + "logs" + Path.DirectorySeparatorChar;
            Utility.writeLog(dir, "a.log", "first");
            Utility.writeLog(dir, "a.log", "second");
            string[] lines = File.ReadAllLines(dir + "a.log");
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d:\d\d:\d\d\t first$", lines[0]);
            // Passing false replaces the file instead of appending to it, which leaves a single
            // line.
            Utility.writeLog(dir, "a.log", "third", false);
            Assert.EndsWith("\t third", Assert.Single(File.ReadAllLines(dir + "a.log")));

            string nested = NewDir() + "x" + Path.DirectorySeparatorChar + "y";
            Utility.createDir(nested);
            Assert.True(Directory.Exists(nested));

            File.WriteAllText(dir + "one.DAT", "old");
            File.WriteAllText(dir + "two.DAT", "");
            File.WriteAllText(dir + "three.txt", "");
            // Only the two .DAT files match, and the names are sorted because the order of the
            // listing is not relied on.
            Assert.Equal(new[] { "one.DAT", "two.DAT" }, Utility.listDirFiles(dir, "*.DAT").Select(f => f.Name).OrderBy(n => n));

            // Into "Debug XML", created on first use; a file already there is replaced.
            Utility.moveToDebugFolder(dir + "one.DAT", dir, "one.DAT");
            File.WriteAllText(dir + "one.DAT", "new");
            // The second move lands on a file already in "Debug XML", and the content "new" shows
            // that it replaced the first one.
            Utility.moveToDebugFolder(dir + "one.DAT", dir, "one.DAT");
            Assert.False(File.Exists(dir + "one.DAT"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "Debug XML", "one.DAT")));
        }

        [Fact]
        public void XmlFiles()
        {
            string dir = NewDir();
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "visit.xml", "<visit>\n<id>7</id>\n</visit>\n");
            XmlDocument doc = new XmlDocument();
            Assert.True(Utility.ReadXmlFromFile(dir + "visit.xml", ref doc));
            Assert.Equal("7", doc.SelectSingleNode("/visit/id").InnerText);
            // Reading a file also records its name without the extension.
            Assert.Equal("visit", Utility.xmlFileName);
            Assert.False(Utility.ReadXmlFromFile(dir + "missing.xml", ref doc));

            string text;
            Utility.ReadAndDeleteXml(dir + "visit.xml", out text);
            // The text comes back without the file's line breaks, and the file is deleted.
            Assert.Equal("<visit><id>7</id></visit>", text);
            Assert.False(File.Exists(dir + "visit.xml"));
        }

        [Fact]
        public void Dates()
        {
            // The expected values are whole days since 30 Dec 1899: 1 Jan 1900 gives 2, and the
            // 13:00 time does not raise it to 3. 25 Dec 2020 gives 44190.
            Assert.Equal(2, Utility.DateTimeToInt(new DateTime(1900, 1, 1, 13, 0, 0)));
            Assert.Equal(44190, Utility.DateTimeToInt(new DateTime(2020, 12, 25)));

            DateTime parsed;
            // Month-day-year with dashes parses, and an empty string is rejected.
            Assert.True(Utility.convertPelbeNorDate("12-25-2020", out parsed));
            Assert.Equal(new DateTime(2020, 12, 25), parsed);
            Assert.False(Utility.convertPelbeNorDate("", out parsed));
            // Fewer than eight digits are no date.
            Assert.False(Utility.convertPelbeNorDate("1/2/20", out parsed));

            string yyyymmdd = "2020-12-25";
            Assert.True(Utility.FormatDate2(ref yyyymmdd));
            // The dashes are replaced with slashes. Input with no day part is rejected at 837.
            Assert.Equal("2020/12/25", yyyymmdd);
            yyyymmdd = "2020-12";
            Assert.False(Utility.FormatDate2(ref yyyymmdd));
            Assert.True(Utility.IsDateValid("20200229"));
            Assert.False(Utility.IsDateValid("20210229"));
            // Text that cannot be parsed gives 31 Dec 1899 instead of throwing.
            Assert.Equal(new DateTime(1899, 12, 31), Utility.TryDateParse("not a date"));
            Assert.Equal(new DateTime(2020, 3, 5), Utility.TryDateParse("2020-03-05"));
        }

        [Fact]
        public void FormatDateTakesMonthDayYear()
        {
            string date = "12/25/2020";
            Assert.True(Utility.FormatDate(ref date));
            // A valid month/day/year is kept as written.
            Assert.Equal("12/25/2020", date);

            date = "13/45/2020";
            Assert.False(Utility.FormatDate(ref date));
            // An invalid date is rejected and the ref string is left unchanged.
            Assert.Equal("13/45/2020", date);

            date = "";
            Assert.False(Utility.FormatDate(ref date));
        }

        [Fact]
        public void StartEndDateRanges()
        {
            var dates = new SortedDictionary<DateTime, DateTime>();
            bool added;
            DateTime lastEnd;
            DateTime jan1 = new DateTime(2020, 1, 1);

            // Jan 1 to Jan 5 goes in as a new range.
            Assert.True(Utility.ValidateStartEndDates(dates, jan1, jan1.AddDays(4), out added, out lastEnd));
            Assert.True(added);
            Assert.True(Utility.ValidateStartEndDates(dates, jan1.AddDays(9), jan1.AddDays(14), out added, out lastEnd));
            // Adding Jan 10 to Jan 15 reports Jan 5, the end of the range already held.
            Assert.Equal(jan1.AddDays(4), lastEnd);

            // Restating an existing start is not a new row.
            Assert.True(Utility.ValidateStartEndDates(dates, jan1, jan1.AddDays(5), out added, out lastEnd));
            Assert.False(added);
            // Once both ranges are held, lastEnd is Jan 15, the later end.
            Assert.Equal(jan1.AddDays(14), lastEnd);

            // Starts inside the first range.
            Assert.False(Utility.ValidateStartEndDates(dates, jan1.AddDays(3), jan1.AddDays(7), out added, out lastEnd));
        }

        [Fact]
        public void Text()
        {
            // An empty string gives all twelve care codes. Otherwise each 'Y' picks the code at
            // the same position: "NYNYNNNNNNNY" has Y at positions 2, 4 and 12, which gives PT, OT
            // and HKP.
            Assert.Equal(new[] { "RN", "PT", "SP", "OT", "MSS", "HHA", "RT", "NTR", "PCA", "LPN", "CC", "HKP" }, Utility.getCareType(""));
            Assert.Equal(new[] { "PT", "OT", "HKP" }, Utility.getCareType("NYNYNNNNNNNY"));
            Assert.Empty(Utility.getCareType("NNN"));

            // The check is true when any letter is lower case: "ABc" passes, "AB1" does not, and
            // null gives false.
            Assert.True(Utility.IsLowerCase("ABc"));
            Assert.False(Utility.IsLowerCase("AB1"));
            Assert.False(Utility.IsLowerCase(null));

            // The é, the tab and the DEL character are removed, while the space and the '~' are
            // kept.
            Assert.Equal("Ab c~", Utility.StripHighAscii("A\u00e9b\t c~\u007f"));

            // Encoding changes the text, and applying the same call again restores it.
            string encoded = Utility.EncodeDecode("Visit 42 for Mr. O'Neil");
            Assert.NotEqual("Visit 42 for Mr. O'Neil", encoded);
            Assert.Equal("Visit 42 for Mr. O'Neil", Utility.EncodeDecode(encoded));

            // Each single quote is doubled for use inside a SQL string literal.
            Assert.Equal("O''Neil''s", Utility.SafeDBString("O'Neil's"));
        }
    }
}
