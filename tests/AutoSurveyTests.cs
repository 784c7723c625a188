/*
 * Drives the F10 auto survey: a full run that lands on each planned moon, the plan it announces
 * for different moon filters, and the chat replies when it is started at the wrong time.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace OddsDump.Tests
{
    public class AutoSurveyTests
    {
        [Fact]
        public void F10SurveysEveryPlannedMoonUntilFinished()
        {
            var game = new Game().Config("[AutoSurvey]\nLandingsPerMoon = 1\nSecondsOnMoon = 0").Play("host", "f10", "wait 150");
            // Liquidation is excluded by default and 71 Depot is always left out, so one landing
            // per moon covers only Tarn, Cinder and Vale.
            Assert.Contains("AutoSurvey: finished. 3 landings logged, 0 skipped.", game.Output);
            var moons = game.Text("ScrapDays.jsonl").Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(l => JsonDocument.Parse(l).RootElement.GetProperty("moon").GetString());
            Assert.Equal(new[] { "5 Tarn", "19 Cinder", "56 \"Vale\"" }, moons);
        }

        [Theory]
        [InlineData("", "ExcludeMoons = Liquidation\nLandingsPerMoon = 3", "3 moons x 3 = 9 landings: 5 Tarn, 19 Cinder, 56 \"Vale\"")]
        [InlineData("", "ExcludeMoons =\nLandingsPerMoon = 0", "4 moons x 0 = 4 landings: 5 Tarn, 19 Cinder, 56 \"Vale\", 44 Liquidation")]
        [InlineData("tarn, 19 CINDER, 71 Depot", "ExcludeMoons = cinder\nLandingsPerMoon = 2", "1 moons x 2 = 2 landings: 5 Tarn")]
        public void ThePlanSkipsTheCompanyAndFollowsExcludeAndOnlyByEitherName(string only, string settings, string plan)
        {
            var game = new Game().Config("[AutoSurvey]\nOnlyMoons = " + only + "\n" + settings).Play("host", "f10", "wait 1", "f10");
            Assert.Contains("AutoSurvey: started, " + plan + "\n", game.Output);
            Assert.Contains("AutoSurvey: stopped by you.", game.Output);
        }

        [Fact]
        public void MistakesAreAnsweredInChat()
        {
            var game = new Game().Config("[AutoSurvey]\nOnlyMoons = Nowhere")
                .Play("f10", "host", "lever", "wait 1", "f10", "wait 5", "lever", "wait 5", "f10");
            Assert.Contains("[Chat] <color=#c8a0ff>AutoSurvey: host a game first.", game.Output);
            Assert.Contains("[Chat] <color=#c8a0ff>AutoSurvey: start it in orbit.", game.Output);
            Assert.Contains("[Chat] <color=#c8a0ff>AutoSurvey: no moons to visit", game.Output);
            Assert.DoesNotContain("AutoSurvey: started", game.Output);
        }
    }
}
