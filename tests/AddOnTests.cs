/*
 * Tests the revive features with the LethalBots add-on, with the Mirage add-on, and with neither,
 * by driving a running game through console commands and checking its log and status lines. Each
 * test starts a Game with command-line and config options, sends commands, and waits for exact log
 * lines. It then asserts on the full output or on per-player status lines, and X pulls positions
 * out of those status lines so they can be compared.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace UltimateRevive.Tests
{
    public class AddOnTests
    {
        /// <summary>
        /// Takes the text between "pos=(" and the first comma and parses it with the invariant
        /// culture, so a dot is always the decimal separator; for "alive health=35  pos=(-1.25,
        /// 0.00, -2.00)" it gives -1.25.
        /// </summary>
        private static float X(string statusLine) =>
            float.Parse(Regex.Match(statusLine, @"pos=\(([-0-9.]+),").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void A_bot_walks_to_a_tomb_waits_the_hold_time_and_revives_the_player()
        {
            using Game game = Game.Start("--with lethalbots", BodyReviveTests.Quick, "Revive.MaxReviveDistanceTomb = 0.5").Land();
            Assert.Contains("[LethalBotsCompat] Direct compatibility with LethalBots enabled.", game.Output);
            game.Send("bot Carol");
            game.Send("kill Bob nobody");
            game.WaitFor("Spawned tomb player=1");
            game.Send("botrevive Carol Bob");
            game.WaitFor("[Game] Carol sets out to revive Bob.");
            game.WaitFor("[Tip] Revive: Bob was revived. 1 revives left.");
            string bob = game.Status("Bob");
            string carol = game.Status("Carol");
            Assert.Contains("alive health=35 ", bob);
            // The start options cap tomb reach at 0.5, so Carol must end below x 0.7. Bob must
            // then share her x, so the test requires the revived player to appear at the reviver's
            // x.
            Assert.True(X(carol) < 0.7f, carol);
            Assert.Equal(X(carol), X(bob));
        }

        [Fact]
        public void A_revived_bot_is_respawned_by_LethalBots_with_the_computed_health()
        {
            using Game game = Game.Start("--with lethalbots", BodyReviveTests.Quick).Land();
            game.Send("bot Carol");
            game.Send("kill Carol");
            BodyReviveTests.HoldToRevive(game, "Carol");
            // LethalBots' own log line and the compat layer's line must agree on identity 0 and 35
            // hp, and the status line must show the same spawn position.
            Assert.Contains("[Info   :LethalBots] Spawned bot Carol (identity 0) with 35 hp at (-1.25, 0.00, -2.00).", game.Output);
            Assert.Contains("[LethalBotsCompat] Respawned LethalBot identity=0 player=2 hp=35", game.Output);
            Assert.Contains("alive health=35  pos=(-1.25, 0.00, -2.00)", game.Status("Carol"));
        }

        [Fact]
        public void With_Mirage_the_fake_revive_Masked_mimics_through_MimicPlayer()
        {
            using Game game = Game.Start("--with mirage", "Terminal.EnableTerminalRevive = true", "Terminal.EnableFakeRevive = true").Land();
            game.Send("credits 500");
            game.Send("terminal revive bob");
            game.WaitFor("(insideFactory=False, mirage=True).");
            Match mimic = game.WaitForMatch(@"\[Info   :Mirage\] Masked mimics Bob \(mimic ([0-9a-f-]+)\)\.");
            Assert.NotEqual("00000000-0000-0000-0000-000000000000", mimic.Groups[1].Value);
        }

        [Fact]
        public void ReviveAPI_reports_dead_players_and_revives_while_the_add_on_layers_stay_off()
        {
            using Game game = Game.Start("", BodyReviveTests.Quick).Land();
            game.Send("kill Bob nobody");
            game.WaitFor("Spawned tomb player=1");
            game.Send("api Bob");
            game.WaitFor("[API] Bob: type=Tomb name=Bob pos=(-0.75, 0.02, -2.00) canRevive=True reason='' held=False teleported=False secondsLeft=1");
            game.Send("bloom Dave");
            game.Send("api Dave");
            // A cadaver bloom is tracked and listed but cannot be revived until it is killed, so
            // the following TryRevive must return False.
            game.WaitFor("[API] Dave: type=CadaverBloom name=Dave pos=(2.25, 0.00, -2.00) canRevive=False reason='kill cadaver bloom first'");
            game.Send("api-revive Dave");
            game.WaitFor("[API] TryRevive(Dave) = False");

            game.Send("api-revive Bob");
            game.WaitFor("[Tip] Revive: Bob was revived. 1 revives left.");
            game.WaitFor("[API] TryRevive(Bob) = True");
            game.Send("api Bob");
            // Once revived, Bob drops out of the dead-player tracking that the API reads.
            game.WaitFor("[API] Bob: not a tracked dead player.");

            // Without a --with option the bot command only reports that LethalBots is missing, and
            // neither compat layer may write anything to the log.
            game.Send("bot Carol");
            game.WaitFor("LethalBots is not installed");
            Assert.DoesNotContain("LethalBotsCompat", game.Output);
            Assert.DoesNotContain("MirageCompat", game.Output);
        }
    }
}
