/*
 * Lands on Tarn, leaves, lands again too briefly, then checks that only the first landing wrote a
 * line and that the line counts moon scrap only.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace OddsDump.Tests
{
    public class LandingLogTests
    {
        [Fact]
        public void EachLandingLogsTheScrapOnTheMoonButNotTheShipsAndALeaveBeforeEightSecondsLogsNothing()
        {
            var game = new Game().Config("[General]\nLogLandings = true")
                .Play("host", "lever", "wait 14", "lever", "wait 6", "lever", "wait 7", "lever", "wait 10");
            var lines = game.Text("ScrapDays.jsonl").Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            var line = JsonDocument.Parse(Assert.Single(lines)).RootElement;
            Assert.Equal("5 Tarn", line.GetProperty("moon").GetString());
            Assert.Equal(0.4f, line.GetProperty("rmValueMult").GetSingle());
            var items = line.GetProperty("items").EnumerateArray().ToList();
            var pool = line.GetProperty("pool").EnumerateArray().Select(p => p[0].GetString()).ToList();
            // The ship holds two Gold Bars and an Old Lamp from the start; none of it counts.
            Assert.All(items, i => Assert.Contains(i[0].GetString(), pool));
            Assert.Equal(line.GetProperty("count").GetInt32(), items.Sum(i => i[1].GetInt32()));
            Assert.Equal(line.GetProperty("total").GetInt32(), items.Sum(i => i[2].GetInt32()));
            // The test expects 8 to 11 items from Tarn's minScrap 8 and maxScrap 12.
            Assert.InRange(line.GetProperty("count").GetInt32(), 8, 11);
            Assert.InRange(line.GetProperty("insideCount").GetInt32(), 1, line.GetProperty("count").GetInt32());
            // DumpInOrbit is off by default, so no report is written.
            Assert.False(game.Has("OddsDump.json"));
        }
    }
}
