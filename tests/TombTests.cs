/*
 * Tests drive a game session through text commands, wait for expected log lines and check each
 * player's Status string for where their remains are. Each test starts a session with
 * BodyReviveTests.Quick plus extra config lines, lands, and kills players with or without a body.
 * They then check how a tomb spawns, how it is looked at, revived or refused, and where it ends
 * up. The last test moves bundle files on disk while it runs and puts the shipped bundle back
 * before it ends.
 */
using System.IO;
using Xunit;

namespace UltimateRevive.Tests
{
    public class TombTests
    {
        [Fact]
        public void A_death_without_a_body_leaves_a_tomb_on_the_ground_that_revives_the_player()
        {
            using Game game = Game.Start("", BodyReviveTests.Quick).Land();
            // The "nobody" argument makes a death with no body, so the next wait expects a tomb at
            // Bob's spot instead.
            game.Send("kill Bob nobody");
            game.WaitFor("[TombManager] Spawned tomb player=1 pos=(-0.75,0.02,-2.00)");
            Assert.Contains("remains=UltimateReviveTomb_1@(-0.75, 0.02, -2.00)", game.Status("Bob"));

            game.Send("look Bob");
            game.WaitFor("[Cursor] Revive Bob : hold H (120s)");
            game.Send("hold");
            // After release the status must show Bob alive at health 35 with remains=none, so a
            // revive also removes the tomb.
            game.WaitFor("[Tip] Revive: Bob was revived. 1 revives left.");
            game.Send("release");
            string bob = game.Status("Bob");
            Assert.Contains("alive health=35 ", bob);
            Assert.Contains("remains=none", bob);
        }

        [Fact]
        public void Tomb_settings_replace_bodies_skip_the_fallback_and_drop_the_collider()
        {
            using Game game = Game.Start("", BodyReviveTests.Quick, "DeathMarker.ReplaceClassicBodyWithTomb = true",
                "DeathMarker.EnableDeathTombCollider = false").Land();
            game.Send("kill Bob");
            // With ReplaceClassicBodyWithTomb on, even a normal death with a body produces a tomb.
            game.WaitFor("[ClassicBody] Replaced classic body with tomb player=1 spawned=True");
            Assert.Contains("remains=UltimateReviveTomb_1@", game.Status("Bob"));
            game.Send("look Bob");
            // "(passable)" comes from EnableDeathTombCollider being false.
            game.WaitFor("looks at UltimateReviveTomb_1 (passable)");
            game.WaitFor("[Cursor] Revive Bob : hold H (120s)");

            // The fallback is switched off at runtime, so Carol's bodiless death must log no
            // "Spawned tomb" within the 0.8 window and leave remains=none.
            game.Send("config DeathMarker EnableDeathTombFallback false");
            game.Send("kill Carol nobody");
            Assert.DoesNotContain(game.Since(0.8), l => l.Contains("Spawned tomb"));
            Assert.Contains("dead  health=0   pos=(0.75, 0.00, -2.00) remains=none", game.Status("Carol"));
        }

        [Fact]
        public void A_tomb_beamed_to_the_ship_moves_down_by_the_offset_and_can_be_refused()
        {
            using Game game = Game.Start("", BodyReviveTests.Quick, "Rules.CanReviveTeleported = false").Land();
            game.Send("kill Bob nobody");
            game.WaitFor("Spawned tomb player=1");
            game.Send("target Bob");
            game.Send("teleport");
            game.Since(0.5);
            Assert.Contains("remains=UltimateReviveTomb_1@(0.00, 0.00, 3.00)", game.Status("Bob"));
            game.Send("look Bob");
            // CanReviveTeleported is false, so the cursor shows the refusal instead of the hold
            // prompt.
            game.WaitFor("[Cursor] Revive Bob : body was teleported");
        }

        [Fact]
        public void A_changed_bundle_path_drops_the_cached_prefab_and_falls_back_to_the_shipped_bundle()
        {
            using Game game = Game.Start("", BodyReviveTests.Quick).Land();
            string plugins = Path.Combine(game.Root, "BepInEx", "plugins");
            string shipped = Path.Combine(plugins, "modmaker-UltimateRevive", "sm_tombstone_3_dark_rip.bundle");
            string moved = shipped + ".away";
            // With the shipped bundle moved away, a missing configured path has nothing to fall
            // back to.
            File.Move(shipped, moved);

            game.Send("config DeathMarker DeathTombAssetBundlePath missing/none.bundle");
            game.Send("kill Bob nobody");
            game.WaitFor("[TombManager] No valid death marker AssetBundle found.");
            Assert.Contains("remains=none", game.Status("Bob"));

            Directory.CreateDirectory(Path.Combine(plugins, "custom"));
            File.WriteAllText(Path.Combine(plugins, "custom", "stone.bundle"), "");
            game.Send("config DeathMarker DeathTombAssetBundlePath custom/stone.bundle");
            game.Send("kill Carol nobody");
            game.WaitFor("Spawned tomb player=2");

            File.Move(moved, shipped);
            // The shipped bundle is restored and the path changed to another missing file, so
            // Dave's tomb shows that the custom prefab is no longer used and the shipped bundle
            // serves again.
            game.Send("config DeathMarker DeathTombAssetBundlePath missing/other.bundle");
            game.Send("kill Dave nobody");
            game.WaitFor("Spawned tomb player=3");
        }
    }
}
