using System.Collections.Generic;
using System.IO;
using System.Linq;
using KRT2Manager.Data;
using Xunit;

namespace KRT2Manager.Tests {
    public class DataTests {
        [Fact]
        public void StationLinesRoundTripThroughStream() {
            var list = new StationEntries();
            // Names holding a quote, a backslash and a semicolon must come back unchanged, so
            // saving has to keep these characters from breaking the line.
            list.Add(new StationEntry("a\"b", 118.025));
            list.Add(new StationEntry("c\\d", 121.5));
            list.Add(new StationEntry("e;f", 136.975));
            var writer = new StringWriter();
            list.SaveToStream(writer);

            var loaded = new StationEntries();
            loaded.LoadFromStream(new StringReader(writer.ToString()));

            Assert.Equal(new[] { "a\"b", "c\\d", "e;f" }, loaded.Select(e => e.Station));
            Assert.Equal(new[] { 118.025, 121.5, 136.975 }, loaded.Select(e => e.Frequency));
        }

        /// <summary>
        /// Only the start of the message is checked, so text after the cause may vary.
        /// </summary>
        [Theory]
        [InlineData("  ", "Empty input string")]
        [InlineData("Station", "Frequency format invalid")]
        [InlineData("118.5", "Station format invalid")]
        [InlineData("Tower;1x8", "Frequency format invalid")]
        [InlineData("  ;118.5", "Station empty")]
        public void BadStationLineIsRefused(string line, string cause) {
            var e = Assert.Throws<StationEntryParseException>(() => new StationEntry(line));
            Assert.StartsWith(cause, e.Message);
        }

        [Fact]
        public void BadFileLineIsNamed() {
            var list = new StationEntries();
            var e = Assert.Throws<StationEntriesParseException>(
                () => list.LoadFromStream(new StringReader("Tower;118.700\nInfo;12x\n")));
            Assert.Equal(2, e.Line);
            Assert.StartsWith("Line: 2 ", e.Message);
        }

        [Fact]
        public void SettingsListRoundTrips() {
            var list = new StationEntries();
            list.Add(new StationEntry("Tower", 118.7));
            list.Add(new StationEntry("Info", 123.45));

            var loaded = new StationEntries();
            loaded.LoadFromList(list.SaveToList());
            Assert.Equal(list.Select(e => e.ToString()), loaded.Select(e => e.ToString()));

            // A null list empties the entries instead of throwing.
            loaded.LoadFromList(null);
            Assert.Empty(loaded);
        }

        [Fact]
        public void IndexFollowsListChanges() {
            var a = new StationEntry("A", 118.0);
            var b = new StationEntry("B", 119.0);
            var c = new StationEntry("C", 120.0);
            var list = new StationEntries();
            list.Add(a);
            list.Add(b);
            var changed = new List<string>();
            a.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Inserting at 0 shifts a from index 0 to 1, which must raise PropertyChanged for
            // Index.
            list.Insert(0, c);
            Assert.Equal(new[] { 0, 1, 2 }, new[] { c.Index, a.Index, b.Index });
            Assert.Contains("Index", changed);

            // Moving c from the front to the end gives the order a, b, c.
            list.Move(0, 2);
            Assert.Equal(new[] { 0, 1, 2 }, new[] { a.Index, b.Index, c.Index });

            list.Remove(a);
            Assert.Equal(new[] { 0, 1 }, new[] { b.Index, c.Index });
        }

        [Fact]
        public void WriteGateRefusesInvalidEntryAndOver100() {
            var list = new StationEntries();
            // Exactly 100 valid entries still pass.
            for(int i = 0; i < 100; i++)
                list.Add(new StationEntry("S" + i, 118.0));
            Assert.True(list.IsValid);

            list[5].IsValid = false;
            Assert.False(list.IsValid);

            // Entry 5 is made valid again first, so the failure below comes from the 101st entry
            // alone.
            list[5].IsValid = true;
            list.Add(new StationEntry("S100", 118.0));
            Assert.False(list.IsValid);
        }

        [Fact]
        public void AboutBoxReadsCopyrightAndCompany() {
            var info = new VersionInformation();
            // Only that the text is present is checked, not its content.
            Assert.False(string.IsNullOrEmpty(info.CopyrightText));
            Assert.False(string.IsNullOrEmpty(info.CompanyText));
        }
    }
}
