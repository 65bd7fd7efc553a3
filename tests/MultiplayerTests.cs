/*
 * Runs a host and a client as two processes on one loopback port. The tests check that settings,
 * revive progress, refusals, terminal revives and tombs travel between them. Actions start on the
 * host, and the client waits on its own status with WaitForStatus, because a state change reaches
 * it only through a network message. The nested using blocks dispose both games even when an
 * assertion fails.
 */
using Xunit;

namespace UltimateRevive.Tests
{
    public class MultiplayerTests
    {
        [Fact]
        public void A_client_gets_the_hosts_settings_and_revives_a_body_through_the_host()
        {
            (Game host, Game client) = Game.StartPair(new[] { "Revive.ReviveTime = 2" }, new[] { "Revive.ReviveTime = 9" });
            using (host)
            using (client)
            {
                host.Land();
                host.Send("kill Carol");
                // Polling the client's status waits until the host's kill has reached it before
                // the client looks at the body.
                client.WaitForStatus("Carol", " dead ");
                client.Send("look Carol");
                client.WaitFor("[Cursor] Revive Carol : hold H (");
                client.Send("hold");
                client.WaitFor("[Cursor] Revive Carol : 1/2s");
                client.WaitFor("[Tip] Revive: Carol was revived. 1 revives left.");
                host.WaitFor("[Tip] Revive: Carol was revived. 1 revives left.");
                client.Send("release");
                // Both peers must agree on health 35 and on the position Carol was given.
                Assert.Contains("alive health=35  pos=(-1.25, 0.00, -2.00)", host.Status("Carol"));
                Assert.Contains("alive health=35  pos=(-1.25, 0.00, -2.00)", client.Status("Carol"));

                // A live config change on the host is sent to the client again, so the next hold
                // shows 1/3s.
                host.Send("config Revive ReviveTime 3");
                client.WaitFor("[Network] Received host configuration.");
                host.Send("kill Dave");
                client.WaitForStatus("Dave", " dead ");
                client.Send("look Dave");
                client.WaitFor("[Cursor] Revive Dave : hold H (");
                client.Send("hold");
                client.WaitFor("[Cursor] Revive Dave : 1/3s");
                client.Send("release");
            }
        }

        [Fact]
        public void A_clients_own_edits_wait_until_it_leaves_then_its_file_is_used_again()
        {
            (Game host, Game client) = Game.StartPair(new string[0], new[] { "Terminal.EnableTerminalRevive = true" });
            using (host)
            using (client)
            {
                client.Send("terminal other");
                client.WaitFor("[Terminal] To scan for the number of items left on the current planet.");
                Assert.DoesNotContain(client.Since(), l => l.Contains("REVIVE"));
                client.Send("config Terminal EnableTerminalRevive true");
                client.Send("terminal other");
                client.WaitFor("[Terminal] To scan");
                Assert.DoesNotContain(client.Since(), l => l.Contains("REVIVE"));

                // Once disconnected, the client goes back to its own file and the REVIVE entry
                // appears.
                client.Send("disconnect");
                client.WaitFor("[Network] Custom messaging handlers unregistered.");
                client.Send("terminal other");
                client.WaitFor("[Terminal] >REVIVE [player name]");
            }
        }

        [Fact]
        public void Host_and_client_holding_together_revive_faster()
        {
            (Game host, Game client) = Game.StartPair(new[] { "Revive.ReviveTime = 2" }, new string[0]);
            using (host)
            using (client)
            {
                host.Land();
                host.Send("kill Carol");
                client.WaitForStatus("Carol", " dead ");
                host.Send("look Carol");
                client.Send("look Carol");
                host.WaitFor("[Cursor] Revive Carol : hold H (");
                client.WaitFor("[Cursor] Revive Carol : hold H (");
                host.Send("hold");
                client.Send("hold");
                // With two revivers, both peers show a 1.5 multiplier on the 2 s progress, and the
                // revive must then complete.
                host.WaitFor("/2s (x1.5)");
                client.WaitFor("/2s (x1.5)");
                client.WaitFor("[Tip] Revive: Carol was revived.");
            }
        }

        [Fact]
        public void A_refused_request_shows_the_reason_on_the_client()
        {
            (Game host, Game client) = Game.StartPair(new string[0], new string[0]);
            using (host)
            using (client)
            {
                host.Land();
                host.Send("kill Bob");
                client.WaitForStatus("Bob", " dead ");
                client.Send("api-revive Bob");
                // True only means the client sent the request; the host refuses it, the reason
                // comes back as a tip, and Bob stays dead.
                client.WaitFor("[API] TryRevive(Bob) = True");
                client.WaitFor("[Tip] Cannot revive: reviver invalid");
                Assert.Contains(" dead ", host.Status("Bob"));
            }
        }

        [Fact]
        public void Terminal_revive_typed_on_a_client_is_settled_by_the_host()
        {
            (Game host, Game client) = Game.StartPair(new[] { "Terminal.EnableTerminalRevive = true" }, new string[0]);
            using (host)
            using (client)
            {
                host.Land();
                host.Send("credits 300");
                host.Send("kill Carol");
                client.WaitForStatus("Carol", " dead ");
                // "car" matches Carol. The host settles the charge, so the client's status shows
                // 300 − 100 = 200 credits.
                client.Send("terminal revive car");
                client.WaitFor("[Terminal] Processing revive request for Carol...");
                client.WaitFor("[Terminal] Revive confirmed for Carol.");
                client.WaitFor("[Terminal] Cost: 100 credits (Remaining: 200 credits).");
                client.Send("status");
                client.WaitFor("[Status] credits=200");
            }
        }

        [Fact]
        public void A_tomb_spawned_by_the_host_is_revived_from_the_client()
        {
            (Game host, Game client) = Game.StartPair(new[] { "Revive.ReviveTime = 0.5" }, new string[0]);
            using (host)
            using (client)
            {
                host.Land();
                // "nobody" leaves no body, so the host spawns a tomb. The client waits until its
                // own status shows the tomb, revives at it, and the host then reports no remains.
                host.Send("kill Carol nobody");
                host.WaitFor("Spawned tomb player=2");
                Assert.Contains("remains=UltimateReviveTomb_2@(0.75, 0.02, -2.00)", client.WaitForStatus("Carol", "Tomb"));
                BodyReviveTests.HoldToRevive(client, "Carol");
                host.WaitFor("[Tip] Revive: Carol was revived.");
                Assert.Contains("remains=none", host.Status("Carol"));
            }
        }
    }
}
