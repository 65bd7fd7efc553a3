/*
 * Drives the terminal "revive" command in a single game, covering credit checks, name matching,
 * refusals, spawn location and the fake revive option. Credits are set with the "credits" command
 * and read back from the status table. Landing comes first in each test except the one that checks
 * the refusal in orbit.
 */
using Xunit;

namespace UltimateRevive.Tests
{
    public class TerminalTests
    {
        private const string Enabled = "Terminal.EnableTerminalRevive = true";

        [Fact]
        public void Revive_at_the_terminal_takes_the_credits_and_brings_the_player_back_on_the_ship()
        {
            using Game game = Game.Start("", Enabled).Land();
            game.Send("credits 500");
            game.Send("kill Bob");
            // The prefix "bo" picks Bob; this first revive costs 100, leaving 400 of 500.
            game.Send("terminal revive bo");
            game.WaitFor("[Terminal] Revive confirmed for Bob.");
            game.WaitFor("[Terminal] Target deployed to the ship.");
            game.WaitFor("[Terminal] Cost: 100 credits (Remaining: 400 credits).");
            game.Send("status");
            game.WaitFor("[Status] credits=400");
            Assert.Contains("alive health=35  pos=(-0.75, 0.00, -2.00)", game.WaitFor("[Status] Bob "));

            game.Send("kill Bob");
            game.Send("terminal revive bob");
            // Bob's second revive costs 140, leaving 400 − 140 = 260.
            game.WaitFor("[Terminal] Cost: 140 credits (Remaining: 260 credits).");
        }

        [Fact]
        public void Each_refusal_and_name_tier_shows_its_own_line()
        {
            using Game game = Game.Start("", Enabled, "Rules.RevivesPerPlayer = 1");
            game.Send("terminal revive bob");
            // Before landing the ship is in orbit, and the command is refused.
            game.WaitFor("[Terminal] Cannot revive players while in orbit.");
            game.Land();
            game.Send("terminal revive");
            game.WaitFor("[Terminal] Usage: REVIVE <player name>");
            game.Send("terminal revive zed");
            game.WaitFor("[Terminal] Player 'zed' not found.");
            game.Send("terminal revive e");
            // "e" matches both Alice and Dave and is refused as ambiguous. "a" picks Alice alone
            // although Carol and Dave also contain an a, and "ARO" later picks Carol regardless of
            // case.
            game.WaitFor("[Terminal] Multiple players match 'e': Alice, Dave.");
            game.Send("terminal revive a");
            game.WaitFor("[Terminal] Not enough credits to revive Alice.");
            game.WaitFor("[Terminal] Required: 100 credits (Available: 0 credits).");
            game.Send("credits 500");
            game.Send("terminal revive a");
            // A living target is refused only once credits suffice, so the credit check runs
            // first.
            game.WaitFor("[Terminal] Cannot revive Alice: player is already alive.");

            game.Send("kill Carol");
            game.Send("terminal revive ARO");
            game.WaitFor("[Terminal] Revive confirmed for Carol.");
            game.Send("kill Carol");
            game.Send("terminal revive carol");
            // With one revive per player, Carol's second terminal revive is refused.
            game.WaitFor("[Terminal] Cannot revive Carol: no revives left for this player.");
        }

        [Fact]
        public void Dungeon_location_uses_a_facility_node_except_on_the_company_moon()
        {
            using Game game = Game.Start("", Enabled, "Terminal.TerminalReviveLocation = Dungeon").Land();
            game.Send("credits 1000");
            game.Send("kill Bob");
            game.Send("terminal revive bob");
            game.WaitFor("[Terminal] Target deployed to the facility.");
            // The pattern accepts an x coordinate from 25 to 69 before the decimal point, far from
            // the ship spot near x = -0.75.
            Assert.Matches(@"alive .* pos=\((2[5-9]|[3-6]\d)\.", game.Status("Bob"));

            game.Send("leave");
            // On the level loaded by "land Company", the dungeon setting falls back to the ship.
            game.Send("land Company");
            game.Send("kill Bob");
            game.Send("terminal revive bob");
            game.WaitFor("[Terminal] Target deployed to the ship.");
        }

        [Fact]
        public void The_other_list_follows_the_setting_and_disabled_revive_is_left_to_the_game()
        {
            using Game game = Game.Start("", Enabled).Land();
            game.Send("terminal other");
            game.WaitFor("[Terminal] >REVIVE [player name]");
            game.Send("config Terminal EnableTerminalRevive false");
            game.Send("terminal other");
            game.WaitFor("[Terminal] To scan for the number of items left on the current planet.");
            // With terminal revive off, the list entry goes away and "revive" is left to the game,
            // which does not know the command.
            Assert.DoesNotContain(game.Since(), l => l.Contains("REVIVE"));
            game.Send("terminal revive bob");
            game.WaitFor("[Terminal] There is no such command.");
        }

        [Fact]
        public void A_fake_revive_charges_confirms_and_spawns_a_Masked_that_is_nobodys_remains()
        {
            using Game game = Game.Start("", Enabled, "Terminal.EnableFakeRevive = true").Land();
            game.Send("credits 500");
            game.Send("terminal revive bob");
            // With no one dead, a fake revive still charges 100 and spawns a Masked imitating Bob.
            game.WaitFor("[TerminalRevive] FakeRevive spawned Masked mimicking 'Bob' (insideFactory=False, mirage=False).");
            game.WaitFor("[Terminal] Cost: 100 credits (Remaining: 400 credits).");

            game.Send("kill Bob nobody");
            game.WaitFor("Spawned tomb player=1");
            // That Masked is not tagged as anyone's remains, so Bob's own body-less death spawns a
            // tomb.
            Assert.DoesNotContain("[Masked] Tagged", game.Output);
        }
    }
}
