/*
 * Launches with no config file to check the written defaults, the load message and the runner
 * answering F10, then relaunches with one setting changed.
 */
using System.IO;
using Xunit;

namespace OddsDump.Tests
{
    public class LoadTests
    {
        [Fact]
        public void FirstLaunchWritesTheConfigAndRunsTheRunnerAndTheNextReadsTheUsersSetting()
        {
            var game = new Game().Play("f10");
            string config = game.Text(Path.Combine("config", "talvotor.oddsdump.cfg"));
            foreach (string setting in new[] { "DumpInOrbit = false", "LogLandings = false", "LandingsPerMoon = 3", "SecondsOnMoon = 3",
                "ExcludeMoons = Liquidation", "OnlyMoons =" })
                Assert.Contains(setting, config);
            Assert.Contains("OddsDump 1.3.0 loaded.", game.Output);
            Assert.Contains("(idle;", game.Output);
            // Only the runner's Update reads the keys, so this answer shows it runs every frame.
            Assert.Contains("AutoSurvey: host a game first.", game.Output);
            Assert.Contains("OddsDump 1.3.0 loaded.", game.Text("LogOutput.log"));

            // Play with no commands relaunches and reads the edited file; with DumpInOrbit on, the
            // "(idle;" text no longer appears.
            game.Config(config.Replace("DumpInOrbit = false", "DumpInOrbit = true")).Play();
            Assert.Contains("DumpInOrbit=True", game.Output);
            Assert.DoesNotContain("(idle;", game.Output);
        }
    }
}
