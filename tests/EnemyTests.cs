/*
 * Covers remains held by enemies: a Masked made from a player, a CadaverBloom, and a Masked made
 * by the mask item. Each one blocks the revive until the enemy is killed with "killenemy". Revives
 * then use BodyReviveTests.HoldToRevive with its 0.5 s revive time, and the tests check health,
 * remains and poison in the status line.
 */
using Xunit;

namespace UltimateRevive.Tests
{
    public class EnemyTests
    {
        [Fact]
        public void A_player_turned_into_a_Masked_is_revived_once_the_Masked_is_killed()
        {
            using Game game = Game.Start("", BodyReviveTests.Quick).Land();
            game.Send("mask Bob");
            game.WaitFor("as ConvertedByMaskedEnemy for player=1 dead=False");
            game.Send("look Bob");
            // While the Masked lives, the cursor shows only the kill prompt, and 0.8 s of holding
            // must produce no tip.
            game.WaitFor("[Cursor] Kill masked to revive Bob");
            game.Send("hold");
            Assert.DoesNotContain(game.Since(0.8), l => l.Contains("[Tip]"));
            game.Send("release");

            game.Send("killenemy Bob");
            // Player 1 is Bob; after this line the ordinary body revive applies and ends with
            // health 35 and no remains.
            game.WaitFor("[Masked] Converted masked killed -> revivable player=1");
            BodyReviveTests.HoldToRevive(game, "Bob");
            string bob = game.Status("Bob");
            Assert.Contains("alive health=35 ", bob);
            Assert.Contains("remains=none", bob);
        }

        [Fact]
        public void A_bloom_blocks_the_revive_until_killed_then_its_body_revives_without_the_infection()
        {
            using Game game = Game.Start("", BodyReviveTests.Quick).Land();
            game.Send("bloom Carol");
            game.WaitFor("[CadaverBloom] Player 2 transformed into CadaverBloom");
            Assert.Contains("remains=CadaverBloom(Clone)@", game.Status("Carol"));
            game.Send("look Carol");
            game.WaitFor("looks at CadaverBloom(Clone)");
            game.Send("hold");
            // While the bloom stands, 1.8 s of holding shows no revive line, spawns no tomb and
            // gives no tip.
            Assert.DoesNotContain(game.Since(1.8), l => l.Contains("Revive Carol") || l.Contains("Spawned tomb") || l.Contains("[Tip]"));
            game.Send("release");

            game.Send("killenemy Carol");
            game.WaitFor("[CadaverBloom] KillEnemy handled for player=2 hasVanillaBody=True");
            // Killing the bloom leaves a normal body with full poison and the infection, and the
            // revive then clears both.
            Assert.Contains("remains=RagdollGrabbableObject(Clone)@(0.75, 0.00, -2.00) poison=1.00 infected", game.Status("Carol"));
            BodyReviveTests.HoldToRevive(game, "Carol");
            Assert.EndsWith("remains=none poison=0.00", game.Status("Carol"));
        }

        [Fact]
        public void Mask_item_conversion_hidden_prompt_tomb_replacement_and_disabled_masked_revive()
        {
            using Game game = Game.Start("", BodyReviveTests.Quick, "Masked.ShowAliveMaskedPrompt = false",
                "DeathMarker.ReplaceDeadMaskedWithTomb = true").Land();
            game.Send("maskitem Bob");
            game.WaitFor("as ConvertedByMaskItem for player=1 dead=False");
            game.Send("look Bob");
            game.WaitFor("looks at MaskedPlayerEnemy(Clone)");
            // With ShowAliveMaskedPrompt off, no cursor line at all appears for the living Masked.
            Assert.DoesNotContain(game.Since(0.5), l => l.Contains("[Cursor]"));

            game.Send("killenemy Bob");
            game.WaitFor("[Cursor] Revive Bob : hold H");
            // ReplaceDeadMaskedWithTomb turns the remains into a tomb named by player index.
            game.WaitFor("[TombManager] Spawned tomb player=1 pos=(-0.75,0.02,-2.85) reason=MaskedKilled:replaceWithTomb");
            Assert.Contains("remains=UltimateReviveTomb_1@", game.Status("Bob"));

            game.Send("config Masked EnableMaskedPlayerRevive false");
            game.Send("mask Carol");
            // With masked revive off, Carol is never tagged as a converted player. Her death falls
            // back to a tomb because no body is left, and no output line mentions player 2 as a
            // conversion.
            game.WaitFor("Spawned tomb player=2 pos=(0.75,0.02,-2.00) reason=KillPlayerClientRpc:noBodyFallback");
            Assert.DoesNotContain("for player=2", game.Output);
        }
    }
}
