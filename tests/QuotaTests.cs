/*
 * Checks quota revive: scrap brought to the ship while someone is dead pays for revives once a
 * short delay has passed. Scrap value is pooled within a level, each revive costs more than the
 * one before, and leftover value carries over to the next revive.
 */
using Xunit;

namespace UltimateRevive.Tests
{
    public class QuotaTests
    {
        /// <summary>
        /// The 0.3 s delay keeps revives well within the default 15 s wait.
        /// </summary>
        private static readonly string[] Quota = { "Quota.EnableQuotaRevive = true", "Quota.QuotaReviveDelay = 0.3" };

        [Fact]
        public void Scrap_brought_to_the_ship_revives_the_earliest_dead_in_the_ship_then_the_next()
        {
            using Game game = Game.Start("", Quota).Land();
            game.Send("kill Bob");
            game.Send("kill Carol");
            game.Send("scrap 250");
            // 250 pays the 200 cost for Bob, who died first, leaving 50; Carol stays dead.
            game.WaitFor("[Tip] Revive: Bob was revived. 1 revives left.");
            game.WaitFor("[QuotaRevive] Revived player=1 (Bob) cost=200 remainingScrap=50");
            Assert.Contains("alive health=35  pos=(-0.75, 0.00, -2.00)", game.Status("Bob"));
            Assert.Contains(" dead ", game.Status("Carol"));

            game.Send("scrap 300");
            // The 50 left plus 300 new makes 350, and the second revive costs 300, leaving 50
            // again.
            game.WaitFor("[QuotaRevive] Revived player=2 (Carol) cost=300 remainingScrap=50");
        }

        [Fact]
        public void Only_new_scrap_with_value_counts_and_a_death_spends_value_already_recorded()
        {
            using Game game = Game.Start("", Quota).Land();
            game.Send("kill Bob");
            game.Send("scrap 0");
            game.Send("scrap 500 tool");
            game.Send("scrap 500 old");
            game.Send("scrap 150");
            // Zero-value, "tool" and "old" scrap add nothing, and 150 is below the 200 cost, so no
            // revive happens within 0.8 s.
            Assert.DoesNotContain(game.Since(0.8), l => l.Contains("[QuotaRevive] Revived"));

            game.Send("scrap 60");
            // 150 + 60 = 210, less 200 leaves 10. Then 10 + 300 = 310 stays recorded until Carol
            // dies, and her 300 revive leaves 10.
            game.WaitFor("[QuotaRevive] Revived player=1 (Bob) cost=200 remainingScrap=10");
            game.Send("scrap 300");
            game.Send("kill Carol");
            game.WaitFor("[QuotaRevive] Revived player=2 (Carol) cost=300 remainingScrap=10");
        }

        [Fact]
        public void Limits_apply_a_player_revived_meanwhile_is_not_revived_twice_and_a_new_level_starts_from_zero()
        {
            using Game game = Game.Start("", "Quota.EnableQuotaRevive = true", "Quota.QuotaReviveDelay = 1",
                "Rules.RevivesPerPlayer = 1", "Terminal.EnableTerminalRevive = true").Land();
            game.Send("credits 1000");
            game.Send("kill Bob");
            game.Send("scrap 200");
            // The terminal revives Bob inside the 1 s delay, so the quota revive must not revive
            // him again. With one revive per player, his next death is not revived either.
            game.Send("terminal revive bob");
            game.WaitFor("[Terminal] Revive confirmed for Bob.");
            Assert.DoesNotContain(game.Since(1.5), l => l.Contains("[QuotaRevive] Revived"));

            game.Send("kill Bob");
            Assert.DoesNotContain(game.Since(1.5), l => l.Contains("[QuotaRevive] Revived"));
            game.Send("kill Carol");
            // The 200 recorded earlier is still unspent and pays for Carol.
            game.WaitFor("[QuotaRevive] Revived player=2 (Carol) cost=200 remainingScrap=0");

            game.Send("leave");
            // Scrap added in orbit does not carry into the new level, which starts its pool at
            // zero, so Dave waits for fresh scrap.
            game.Send("scrap 300");
            game.Land();
            game.Send("kill Dave");
            Assert.DoesNotContain(game.Since(1.5), l => l.Contains("[QuotaRevive] Revived"));
            game.Send("scrap 200");
            game.WaitFor("[QuotaRevive] Revived player=3 (Dave) cost=200 remainingScrap=0");
        }
    }
}
