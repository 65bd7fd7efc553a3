/*
 * Starts one game with two config entries and checks the load log, the number of hooks reported
 * active, and the config file the plug-in writes back with defaults filled in.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UltimateRevive.Tests
{
    public class StartTests
    {
        [Fact]
        public void Plugin_loads_through_the_chainloader_with_its_config_and_every_hook()
        {
            using Game game = Game.Start("", "Rules.RevivesPerPlayer = 3", "Debug.EnableDebugLogs = true");
            game.WaitFor("[ReviveLimits] Mode=PerPlayer PerPlayer=3");
            game.Send("status");
            game.WaitFor("[Status] Dave ");
            // Quit waits for the exit, so the output is complete and ends with the unregister
            // line.
            game.Quit();

            string output = game.Output;
            Assert.Contains("UltimateRevive 1.3.0 loaded.", output);
            // Exactly nine hook-active lines are expected, and no missing-target, not-active or
            // error lines.
            Assert.Equal(9, output.Split('\n').Count(l => l.Contains("Harmony hook active:")));
            Assert.DoesNotContain("NOT active", output);
            Assert.DoesNotContain("target missing", output);
            Assert.DoesNotContain("Could not locate", output);
            Assert.DoesNotContain("[Error", output);
            Assert.EndsWith("[Network] Custom messaging handlers unregistered.", output);

            string[] config = File.ReadAllLines(game.ConfigPath);
            // 43 key lines are expected: the two given values plus defaults for the rest, each
            // with its description comment.
            Assert.Equal(43, config.Count(l => l.Contains(" = ")));
            Assert.Contains("RevivesPerPlayer = 3", config);
            Assert.Contains("ReviveTime = 5", config);
            Assert.Contains("## How long someone can be dead and still be revived, in seconds.", config);
            Assert.Contains("TimeUntilCannotBeRevived = 120", config);
        }
    }
}
