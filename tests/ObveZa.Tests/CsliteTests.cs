/*
 * Exercises Cslite's static database methods: channel names, the meter list, per-module reading
 * logs with counting, paging and CSV export, and password changes. The constructor calls
 * TestUtil.Init before every test, because xUnit creates a new instance for each test. All tests
 * share the same databases, so each test sets up or restores the state it relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObveZa.app;
using Xunit;

namespace ObveZa.Tests
{
    public class CsliteTests
    {
        public CsliteTests()
        {
            TestUtil.Init();
        }

        [Fact]
        public void MeterNameIsSavedAndListed()
        {
            // Saving twice for the same module and channel replaces the name instead of adding a
            // second entry.
            Cslite.EditMeterName(101, 2, "一号炉");
            Cslite.EditMeterName(101, 2, "二号炉");

            Assert.Equal("二号炉", Cslite.GetMeterName(101, 2));
            // A channel without a name gives null.
            Assert.Null(Cslite.GetMeterName(101, 3));
            var names = Cslite.GetMeterNameList().Where(r => r.Espid == 101).ToList();
            Assert.Equal(2, names.Single().Chid);
            Assert.Equal("二号炉", names.Single().Uname);
        }

        [Fact]
        public void MeterListAddUpdateDelete()
        {
            // Starts from an empty list so the expected contents do not depend on other tests.
            Cslite.ClearMeterList();
            Assert.True(Cslite.AddMeterToList(7, 0));
            // Adding a pair that is already in the list returns false.
            Assert.False(Cslite.AddMeterToList(7, 0));
            Assert.True(Cslite.AddMeterToList(7, 1));
            // The update moves 7_1 to 8_3; updating a pair that is not in the list returns false.
            Assert.True(Cslite.UpdateMeterInList(7, 1, 8, 3));
            Assert.False(Cslite.UpdateMeterInList(7, 9, 8, 4));
            Assert.Equal(new[] { "7_0", "8_3" }, Cslite.GetMeterList().Select(m => m.Espid + "_" + m.Chid));
            Assert.True(Cslite.MeterListExists(8, 3));

            Assert.True(Cslite.DeleteMeterFromList(7, 0));
            Assert.False(Cslite.MeterListExists(7, 0));
            Assert.Single(Cslite.GetMeterList());
        }

        [Fact]
        public void ReadingLogIsWrittenAndReadBack()
        {
            int esp = 55501;
            // Deleting the module's file first leaves the five rows below as the only ones.
            File.Delete("data/" + esp + ".db");
            var t0 = new DateTime(2026, 3, 1, 8, 0, 0);
            var items = new List<Cslite.BatchItem>();
            for (int i = 0; i < 5; i++)
            {
                // Rows alternate between channels 0 and 1, one minute apart, with values 20.5 to
                // 24.5.
                items.Add(new Cslite.BatchItem { Channel = i % 2, Value = (20 + i) + ".5", Time = t0.AddMinutes(i) });
            }
            Cslite.WriteBatch(esp, items);
            // Reading happens only after ShutdownWriters has returned.
            Cslite.ShutdownWriters();

            var names = new[] { "入口", "出口" };
            DateTime from = t0.AddSeconds(-1), to = t0.AddHours(1);
            // The upper time bound comes before the lower one, and channel -1 selects all
            // channels. Names are indexed by channel, so row 1, which is channel 1, is named 出口.
            var all = Cslite.Get_dataLog(names, to, from, -1, esp.ToString());
            Assert.Equal(new[] { "20.5", "21.5", "22.5", "23.5", "24.5" }, all.Select(r => r.Pvvalue));
            Assert.Equal("出口", all[1].Uname);
            Assert.Equal(t0.AddMinutes(1), all[1].Logtime);

            var ch1 = Cslite.Get_dataLog(new[] { "出口" }, to, from, 1, esp.ToString());
            Assert.Equal(new[] { "21.5", "23.5" }, ch1.Select(r => r.Pvvalue));
            Assert.Equal(5, Cslite.Get_dataLogCount(names, to, from, -1, esp.ToString()));
            Assert.Equal(2, Cslite.Get_dataLogCount(names, to, from, 1, esp.ToString()));
            // A window from t0 to t0 plus 2 minutes counts 3 rows, so both bounds are inclusive.
            Assert.Equal(3, Cslite.Get_dataLogCount(names, t0.AddMinutes(2), t0, -1, esp.ToString()));

            // Arguments 1 and 2 return the third and fourth rows, which is zero-based page 1 with
            // a page size of 2.
            var page = Cslite.Get_dataLogPage(names, to, from, -1, esp.ToString(), 1, 2);
            Assert.Equal(new[] { "22.5", "23.5" }, page.Select(r => r.Pvvalue));

            string csv = Path.GetTempFileName();
            Cslite.ExportDataLogToCsv(names, to, from, -1, esp.ToString(), csv);
            var lines = File.ReadAllLines(csv, System.Text.Encoding.Default);
            // One header line plus five rows. Each row has a one-based row number, the name, the
            // value and the time.
            Assert.Equal(6, lines.Length);
            var row = lines[2].Split(',');
            Assert.Equal(new[] { "2", "出口", "21.5" }, row.Take(3));
            Assert.Equal(t0.AddMinutes(1), DateTime.Parse(row[3]));
            // A module with no database file gives FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Cslite.ExportDataLogToCsv(names, to, from, -1, "404", csv));
        }

        [Fact]
        public void ChangedPasswordIsSeenByCheckUserPass()
        {
            // Admin starts with its default password. A wrong old password leaves the password
            // unchanged, and the finally block restores the default so other tests still see it.
            Assert.True(Cslite.CheckUserPass("Admin", "0"));
            Assert.False(Cslite.CheckUserPass("Admin", "wrong"));
            Assert.False(Cslite.EditUserPass("Admin", "wrong", "1234"));

            Assert.True(Cslite.EditUserPass("Admin", "0", "1234"));
            try
            {
                Assert.True(Cslite.CheckUserPass("Admin", "1234"));
                Assert.False(Cslite.CheckUserPass("Admin", "0"));
            }
            finally
            {
                Cslite.EditUserPass("Admin", "1234", "0");
            }
        }
    }
}
