/*
 * Drives single-player revive scenarios through a Game process, matching the cursor, tip and
 * status lines it prints. Each test starts a game with config lines, lands, and sends kill, look,
 * hold and release commands. HoldToRevive and Quick are shared with the enemy and multiplayer
 * tests, which use the same look-hold-release sequence. Every Send moves the wait mark forward, so
 * each WaitFor only sees output from the latest command onward, and the waits must follow the
 * order in which lines are printed.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace UltimateRevive.Tests
{
    public class BodyReviveTests
    {
        /// <summary>
        /// A config entry in "Section.Key = value" form that Game.Start writes to the config file;
        /// with a 0.5 s revive time a hold ends well inside the default 15 s wait.
        /// </summary>
        internal const string Quick = "Revive.ReviveTime = 0.5";

        /// <summary>The local player walks to the remains, holds the key until the revive tip shows, and lets go.</summary>
        internal static string HoldToRevive(Game game, string player)
        {
            game.Send("look " + player);
            game.WaitFor($"[Cursor] Revive {player} : hold H");
            game.Send("hold");
            string tip = game.WaitFor($"[Tip] Revive: {player} was revived.");
            game.Send("release");
            return tip;
        }

        /// <summary>
        /// Takes the first "pos=(...)" group of a status line, e.g. "(-1.25, 0.00, -2.00)", so the
        /// positions of two players can be compared as strings.
        /// </summary>
        private static string Position(string statusLine) => Regex.Match(statusLine, @"pos=(\([^)]*\))").Groups[1].Value;

        [Fact]
        public void Holding_the_key_at_a_body_revives_the_player_where_the_reviver_stands()
        {
            using Game game = Game.Start("", Quick).Land();
            game.Send("kill Bob");
            game.Send("look Bob");
            // With default settings the cursor also shows the 120 s revive window and, since
            // bodies can be picked up, the grab hint.
            game.WaitFor("[Cursor] Revive Bob : hold H (120s) | Grab : [E]");
            game.Send("hold");
            // Progress reads as elapsed over revive time; with the 0.5 s Quick setting the test
            // expects 1/1s here.
            game.WaitFor("[Cursor] Revive Bob : 1/1s | Grab : [E]");
            game.WaitFor("[Tip] Revive: Bob was revived. 1 revives left.");
            game.Send("release");

            string bob = game.Status("Bob");
            string alice = game.Status("Alice");
            Assert.Contains("alive health=35 ", bob);
            Assert.Contains("remains=none", bob);
            // Bob must stand exactly where Alice, the reviver, stands after the revive.
            Assert.Equal(Position(alice), Position(bob));
        }

        [Fact]
        public void Per_player_limit_lowers_health_each_revive_refuses_the_third_and_resets_with_the_level()
        {
            using Game game = Game.Start("", Quick).Land();
            game.Send("kill Bob");
            // The default per-player limit allows two revives. The first leaves 1 with health 35;
            // the second leaves 0 and health drops to 30.
            Assert.Contains("1 revives left.", HoldToRevive(game, "Bob"));
            Assert.Contains("health=35 ", game.Status("Bob"));

            game.Send("kill Bob");
            Assert.Contains("0 revives left.", HoldToRevive(game, "Bob"));
            Assert.Contains("health=30 ", game.Status("Bob"));

            game.Send("kill Bob");
            game.Send("look Bob");
            game.WaitFor("[Cursor] Revive Bob : no revives left for this player | Grab : [E]");
            game.Send("hold");
            // Holding for 1.5 s, three times the revive time, leaves a refused hold ample time to
            // finish if it were going to.
            Assert.DoesNotContain(game.Since(1.5), l => l.Contains("[Tip]"));
            game.Send("release");
            Assert.Contains(" dead ", game.Status("Bob"));

            // Leaving and landing starts a new level, so Bob's count is back to 1 left after the
            // next revive.
            game.Send("leave");
            game.Send("land");
            game.Send("kill Bob");
            Assert.Contains("1 revives left.", HoldToRevive(game, "Bob"));
            Assert.Contains("health=35 ", game.Status("Bob"));
        }

        [Fact]
        public void Other_revive_modes_and_a_live_mode_change_rebuild_the_limits()
        {
            using Game game = Game.Start("", Quick, "Rules.ReviveMode = PerLevelMultiplier");
            game.Send("land");
            // With 4 controlled players and a 1.25 multiplier, the shared pool is 4 × 1.25 = 5, so
            // one revive leaves 4.
            game.WaitFor("Mode=PerLevelMultiplier Players=4 (controlled=4) Mult=1.25 Remaining=5");
            game.Send("kill Bob");
            Assert.Contains("4 revives left.", HoldToRevive(game, "Bob"));

            game.Send("config Rules ReviveMode Unlimited");
            game.WaitFor("[ReviveLimits] Mode=Unlimited");
            game.Send("kill Bob");
            Assert.Contains("Unlimited revives.", HoldToRevive(game, "Bob"));

            // The count is set before the mode switch so the rebuild that the switch triggers
            // reads 1. The pool is shared, so after Carol's revive Dave's line reads "no revives
            // left" without "for this player".
            game.Send("config Rules FixedRevivesPerLevel 1");
            game.Send("config Rules ReviveMode FixedPerLevel");
            game.WaitFor("[ReviveLimits] Mode=FixedPerLevel Remaining=1");
            game.Send("kill Carol");
            Assert.Contains("0 revives left.", HoldToRevive(game, "Carol"));
            game.Send("kill Dave");
            game.Send("look Dave");
            game.WaitFor("[Cursor] Revive Dave : no revives left | Grab : [E]");
        }

        [Fact]
        public void Full_health_revive_restores_the_highest_health_seen_and_damage_past_zero_kills()
        {
            using Game game = Game.Start("", Quick, "Rules.RestoreFullHealthOnRevive = true").Land();
            // Negative damage heals, raising health to 130. That highest value is what the
            // full-health revive restores after 200 damage has killed Bob.
            game.Send("damage Bob -30");
            Assert.Contains("alive health=130", game.Status("Bob"));
            game.Send("damage Bob 200");
            Assert.Contains(" dead ", game.Status("Bob"));
            HoldToRevive(game, "Bob");
            Assert.Contains("alive health=130", game.Status("Bob"));
        }

        [Fact]
        public void After_the_revive_window_the_line_reads_time_expired_and_no_hold_starts()
        {
            using Game game = Game.Start("", Quick, "Rules.TimeUntilCannotBeRevived = 1").Land();
            game.Send("kill Bob");
            game.Send("look Bob");
            // With a 1 s window the body is already past it when the cursor is read, so the hold
            // must show neither progress nor a tip.
            game.WaitFor("[Cursor] Revive Bob : time expired | Grab : [E]");
            game.Send("hold");
            Assert.DoesNotContain(game.Since(1.2), l => l.Contains("[Tip]") || l.Contains("/1s"));
            Assert.Contains(" dead ", game.Status("Bob"));
        }

        [Fact]
        public void A_body_too_far_or_held_shows_no_line_and_cannot_be_revived()
        {
            using Game game = Game.Start("", Quick, "Revive.MaxReviveDistance = 3").Land();
            game.Send("kill Bob");
            // The second argument is the look distance; at 4, past the 3 m limit, only the grab
            // hint shows.
            game.Send("look Bob 4");
            game.WaitFor("[Cursor] Grab : [E]");
            game.Send("look Bob 2");
            game.WaitFor("[Cursor] Revive Bob : hold H (120s) | Grab : [E]");

            game.Send("grab");
            // Carrying the body raises carry weight from 1.00 to 1.25 in this test, and while it
            // is held the revive neither starts nor shows.
            game.WaitFor("holds RagdollGrabbableObject(Clone); carry weight 1.25.");
            game.Send("hold");
            Assert.DoesNotContain(game.Since(1.2), l => l.Contains("[Tip]") || l.Contains("Revive Bob"));
            game.Send("release");
            Assert.Contains(" dead ", game.Status("Bob"));

            game.Send("drop");
            game.WaitFor("carry weight 1.00.");
            Assert.Contains("1 revives left.", HoldToRevive(game, "Bob"));
        }

        [Fact]
        public void When_bodies_cannot_be_picked_up_the_revive_line_replaces_the_grab_tip()
        {
            using Game game = Game.Start("", Quick, "Bodies.CanPickUpBodies = false", "Bodies.DeadBodyWeight = 2").Land();
            game.Send("kill Bob");
            game.Send("look Bob");
            // With pickup off, the cursor line ends after the revive part and "grab" picks up
            // nothing. Turning pickup on live lets the grab succeed with carry weight 2.00.
            game.WaitFor("[Cursor] Revive Bob : hold H (120s)");
            game.Send("grab");
            game.WaitFor("[Game] Nothing was picked up.");

            game.Send("config Bodies CanPickUpBodies true");
            game.Send("grab");
            game.WaitFor("carry weight 2.00.");
        }
    }
}
