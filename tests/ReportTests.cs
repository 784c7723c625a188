using System.Linq;
using Xunit;

namespace OddsDump.Tests
{
    public class ReportTests
    {
        [Fact]
        public void TenSecondsInOrbitWriteTheOddsReportOnce()
        {
            // A further 20 seconds in orbit must not write the report a second time.
            var game = new Game().Config("[General]\nDumpInOrbit = true").Play("host", "wait 12", "wait 20");
            Assert.Single(game.Output.Split('\n'), l => l.Contains("OddsDump written"));
            var odds = game.Json("OddsDump.json");
            Assert.Equal(0, odds.GetProperty("days").GetInt32());
            var levels = odds.GetProperty("levels").EnumerateArray().ToList();
            Assert.Equal(new[] { "5 Tarn", "19 Cinder", "56 \"Vale\"", "71 Depot", "44 Liquidation" }, levels.Select(l => l.GetProperty("name").GetString()));
            var tarn = levels[0];
            var possible = tarn.GetProperty("possible").EnumerateArray().Select(w => w.GetString()).ToList();
            // Tarn's two random weathers plus None give three possible weathers.
            Assert.Equal(3, possible.Count);
            foreach (string tier in new[] { "byPrev", "byPrevMid", "byPrevMax" })
                Assert.All(possible, w => Assert.True(tarn.GetProperty(tier).TryGetProperty(w, out _)));
            // Interior weights per weather; for the moon's own weather they are the moon's interior weights.
            var interiors = tarn.GetProperty("dawnInteriors").GetProperty(tarn.GetProperty("current").GetString());
            Assert.Equal(new[] { 300, 40 }, interiors.EnumerateArray().Select(p => p[1].GetInt32()));
        }

        [Fact]
        public void TheScrapReportComesFromTheSameTrigger()
        {
            var game = new Game().Config("[General]\nDumpInOrbit = true").Play("host", "wait 12");
            var scrap = game.Json("ScrapDump.json");
            foreach (string key in new[] { "tool", "utc", "days", "quotasMet", "globals", "formula", "weathers", "items", "interiors", "dawnDungeons" })
                Assert.True(scrap.TryGetProperty(key, out _), key);
            // The item keeps its display name with the backslash, not its name with the spaces
            // removed.
            Assert.Contains(scrap.GetProperty("items").EnumerateArray(), i => i.GetProperty("name").GetString() == "C:\\ Floppy");
            var vale = scrap.GetProperty("levels")[2];
            Assert.Equal("56 \"Vale\"", vale.GetProperty("name").GetString());
            Assert.Equal(550, vale.GetProperty("routePriceTerminal").GetInt32());
            // Vale's Flooded, Rainy and Stormy plus None give four weather entries.
            Assert.Equal(4, vale.GetProperty("byWeather").EnumerateObject().Count());
            Assert.Equal(3, vale.GetProperty("dungeonFlowTypes").GetArrayLength());
            // Index 1 of Vale's pool is the vinyl, which checks that the quote inside its name
            // survives.
            Assert.Equal("12\" Vinyl", vale.GetProperty("spawnableScrap")[1].GetProperty("name").GetString());
            Assert.Equal("Stalker", vale.GetProperty("enemies")[0].GetProperty("name").GetString());
        }

        [Fact]
        public void LeavingOrbitBeforeTenSecondsRestartsTheWait()
        {
            // Six seconds in orbit, down and back up, then nine more: neither stretch reaches ten.
            var game = new Game().Config("[General]\nDumpInOrbit = true").Play("host", "wait 6", "lever", "wait 5", "lever", "wait 9");
            // Both reports come from the same trigger, so neither file may be written.
            Assert.False(game.Has("OddsDump.json"));
            Assert.False(game.Has("ScrapDump.json"));
        }
    }
}
