using System.Linq;
using System.Text.Json;
using Xunit;

namespace OddsDump.Tests
{
    public class AddOnTests
    {
        /// <summary>
        /// Each array entry becomes its exact raw JSON text, so two weight lists are equal only if
        /// every entry matches in order.
        /// </summary>
        private static string[] Weights(JsonElement list) { return list.EnumerateArray().Select(p => p.GetRawText()).ToArray(); }

        [Fact]
        public void TheReportsAndTheLandingLineCarryTheAddOnsDataAndLeaveTheMoonsAsTheyWere()
        {
            // The 12 seconds pass the ten that the reports need in orbit, and the 14 seconds after
            // the lever are enough for the landing to be logged.
            var game = new Game().Config("[General]\nDumpInOrbit = true\nLogLandings = true").Play("host", "wait 12", "lever", "wait 14");
            Assert.DoesNotContain("Warning", game.Output);

            var odds = game.Json("OddsDump.json");
            Assert.Equal(1f, odds.GetProperty("maxDifficulty").GetSingle());
            var tarn = odds.GetProperty("levels")[0];
            Assert.Equal("Dust Clouds", tarn.GetProperty("current").GetString());
            var byPrev = tarn.GetProperty("byPrev");
            Assert.NotEmpty(Weights(byPrev.GetProperty("None")));
            Assert.NotEqual(Weights(byPrev.GetProperty("None")), Weights(byPrev.GetProperty("Foggy")));
            // byPrev and byPrevMax are separate tiers, so the same previous weather must give
            // different weights in each.
            Assert.NotEqual(Weights(byPrev.GetProperty("None")), Weights(tarn.GetProperty("byPrevMax").GetProperty("None")));
            var dawn = tarn.GetProperty("dawnInteriors");
            Assert.NotEqual(Weights(dawn.GetProperty("None")), Weights(dawn.GetProperty("Dust Clouds")));
            // Tarn's Rarities(0, 300, 1, 40) point at WarehouseFlow and TunnelsFlow, and the
            // report names them without the Flow ending.
            Assert.Equal(new[] { "Warehouse", "Tunnels" }, tarn.GetProperty("interiors").EnumerateArray().Select(p => p[0].GetString()));

            var scrap = game.Json("ScrapDump.json");
            Assert.Equal(7, scrap.GetProperty("weathers").GetArrayLength());
            Assert.Equal(3, scrap.GetProperty("dawnDungeons").GetArrayLength());
            Assert.True(scrap.GetProperty("globals").GetProperty("brutalCompanyMinus").GetProperty("present").GetBoolean());
            var tarnScrap = scrap.GetProperty("levels")[0];
            // "5 Tarn" loses its number and the following space.
            Assert.Equal("Tarn", tarnScrap.GetProperty("numberlessName").GetString());
            Assert.Equal("LLL ExtendedLevel.RoutePrice", tarnScrap.GetProperty("routePriceSource").GetString());
            Assert.NotEmpty(Weights(tarnScrap.GetProperty("tags")));
            var byWeather = tarnScrap.GetProperty("byWeather");
            Assert.NotEqual(Weights(byWeather.GetProperty("None").GetProperty("scrap")), Weights(byWeather.GetProperty("Foggy").GetProperty("scrap")));

            var landing = JsonDocument.Parse(game.Text("ScrapDays.jsonl")).RootElement;
            Assert.Equal("Dust Clouds", landing.GetProperty("weather").GetString());
            Assert.Equal(JsonValueKind.Number, landing.GetProperty("bcmValueMult").ValueKind);
            // After the reports the moon's weights are its own again: the interiors for its weather, and the scrap
            // pool that the landing reads as the report first read it.
            Assert.Equal(new[] { 300, 40 }, tarnScrap.GetProperty("dungeonFlowTypes").EnumerateArray().Select(d => d.GetProperty("rarity").GetInt32()));
            // Dust Clouds is Tarn's current weather, so its interior row must equal the moon's own
            // 300 and 40, while the None row checked above differs.
            Assert.Equal(new[] { 300, 40 }, dawn.GetProperty("Dust Clouds").EnumerateArray().Select(p => p[1].GetInt32()));
            Assert.Equal(tarnScrap.GetProperty("spawnableScrap").EnumerateArray().Select(s => s.GetProperty("rarity").GetInt32()),
                landing.GetProperty("pool").EnumerateArray().Select(p => p[1].GetInt32()));
        }
    }
}
