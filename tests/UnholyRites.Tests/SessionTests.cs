using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace UnholyRites.Tests
{
    /// <summary>Shared play: two example processes, a host and a client on this machine, with the same level.</summary>
    public class SessionTests
    {
        [Fact]
        public void ACastOnEitherMachineIsReplayedOnTheOtherAndTheHostSettlesTheKill()
        {
            using (var session = new Session())
            {
                string host = session.Host.Run("unit 1 grunt",
                    "spawn grunt 0 0 8", "give staff", "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "frames 1", "fire 2", "frames 60", "status");
                Assert.Contains("unit 1 grunt Alive health 80/100", host);

                // The client plays the host's fireball; what it did to the grunt is the host's word.
                string client = session.Client.Run("unit 1 grunt",
                    "spawn grunt 0 0 8", "give longstaff", "fit UNDEFINED1 chamber_reap", "inscribe UNDEFINED1 meteor", "inscribe UNDEFINED1 onkill",
                    "inscribe UNDEFINED1 venom", "draw UNDEFINED1", "frames 1", "wait 1", "frames 60", "status");
                Assert.Contains("Sound FireShot plays", client);
                Assert.Contains("unit 1 grunt Alive health 80/100", client);

                // The client's own meteor hurts nothing there; the host replays it for the client's slot and it kills.
                client = session.Client.Run("unit 1 grunt", "fire 2", "frames 120", "status");
                Assert.Contains("unit 1 grunt Alive health 80/100", client);
                host = session.Host.Run("unit 1 grunt", "wait 1", "frames 120", "status");
                Assert.Contains("unit 1 grunt Dead", host);
                string cast = Regex.Match(host, @"cast (\d+), mine=False").Groups[1].Value;
                Assert.NotEmpty(cast);

                // The verdict: the kill is the client's, its on-kill branch plays here, and its reaping chamber gives mana back.
                client = session.Client.Run("unit 1 grunt", "wait 1", "status");
                Assert.Contains("The host says cast " + cast + " killed: mine=True, branch 1 played here.", client);
                Assert.Contains("Reaping chamber: a kill gave back 50 mana", client);
                Assert.Contains("unit 1 grunt Dead", client);
            }
        }

        [Fact]
        public void WindupsAndBeamsTravelAndABeamThatFallsSilentIsClosed()
        {
            using (var session = new Session())
            {
                // A chant let go too soon, a beam held and released, then a beam whose end never comes.
                session.Client.Run("staff mana", "give staff", "inscribe UNDEFINED1 sigil", "give staff UNDEFINED2", "inscribe UNDEFINED2 lightning",
                    "draw UNDEFINED1", "look 0 0 8", "frames 1", "fire 10", "frames 1", "draw UNDEFINED2", "frames 30", "fire 30", "frames 1",
                    "fire 30", "status");
                string host = session.Host.Run("player health", "wait 10", "frames 240", "status");
                Assert.Contains("Sound Status32Activate plays at (0.00, 0.00, 8.00)", host);
                Assert.Contains("Replaying a beam from 'client-1': 1/1 figures", host);
                Assert.Contains("Closed the beam replayed for 'client-1' (ended)", host);
                Assert.Contains("Closed the beam replayed for 'client-1' (went quiet): 3s", host);
                Assert.DoesNotContain("could not be attributed", host);
            }
        }

        [Fact]
        public void ABeamStrikesOnlyOnTheHostAndNotForAPlayerWhoLeft()
        {
            using (var session = new Session())
            {
                // The client's own beam leaves its units as they were, the shared grunt and one only the client has.
                string client = session.Client.Run("unit 2 grunt", "spawn grunt 0 0 8", "spawn grunt 0 0 12", "give staff",
                    "inscribe UNDEFINED1 lightning", "draw UNDEFINED1", "look 0 1 8", "frames 1", "fire 30", "frames 1", "status");
                Assert.Contains("unit 1 grunt Alive health 100/100", client);
                Assert.Contains("unit 2 grunt Alive health 100/100", client);
                string host = session.Host.Run("unit 1 grunt", "spawn grunt 0 0 8", "wait 2", "frames 1", "status");
                string hurt = Regex.Match(host, @"unit 1 grunt Alive health \d+/100").Value;
                Assert.NotEqual("", hurt);
                Assert.DoesNotContain("health 100/100", hurt);

                // The host's beam, replayed on the client, strikes nothing there: the shared grunt shows the host's health.
                host = session.Host.Run("unit 1 grunt", "give staff", "inscribe UNDEFINED1 lightning", "draw UNDEFINED1", "look 0 1 8",
                    "frames 1", "fire 30", "frames 1", "status");
                string after = Regex.Match(host, @"unit 1 grunt \w+ health \d+/100").Value;
                client = session.Client.Run("unit 2 grunt", "wait 2", "status");
                Assert.Contains(after, client);
                Assert.Contains("unit 2 grunt Alive health 100/100", client);

                // A beam from a player who has left is drawn on the host and strikes nothing.
                session.Client.Quit("fire 30");
                host = session.Host.Run("unit 1 grunt", "wait 1", "frames 60", "status");
                Assert.Contains("could not be attributed to a player (roster index -1)", host);
                Assert.Contains(after, host);
            }
        }

        [Fact]
        public void ARiteOnAClientRaisesTheHostsUnitWithTheGoodsTheHostGrants()
        {
            using (var session = new Session())
            {
                // The same level on both: a grunt, which the host kills, and a gun lying beside it.
                session.Host.Run("unit 1 grunt Dead", "spawn grunt 0 0 8", "drop Weapon_Longboy 1 0 8", "give longstaff",
                    "inscribe UNDEFINED1 meteor", "draw UNDEFINED1", "frames 1", "fire 2", "frames 120", "fire 2", "frames 120", "status");

                // The client's rite buries nothing itself: the goods are shared, and only the host takes them.
                string client = session.Client.Run("pickup Weapon_Longboy", "spawn grunt 0 0 8", "drop Weapon_Longboy 1 0 8", "frames 1",
                    "give gravekeeper", "inscribe UNDEFINED1 sigil", "inscribe UNDEFINED1 raise", "inscribe UNDEFINED1 grave_goods",
                    "draw UNDEFINED1", "look 0 0 8", "frames 1", "fire 60", "frames 300", "status");
                Assert.Contains("A rite takes 1 of the dead (mine=True authoritative=False consumes=True).", client);
                Assert.Contains("Grave goods: 1 in reach, 0 taken, 1 left to another machine, worth 100", client);

                // The host raises the body, takes the goods, and the client's offering makes the raised unit stronger.
                string host = session.Host.Run("unit 2 grunt", "wait 3", "frames 300", "status");
                Assert.Contains("A rite takes 1 of the dead (mine=False authoritative=True consumes=True).", host);
                Assert.Contains("Grave goods: 1 in reach, 1 taken", host);
                Assert.Contains("unit 2 grunt Alive health 60/60", host);

                // The raised unit is the host's: it appears on the client, endowed as on the host, and the goods are gone.
                client = session.Client.Run("unit 2 grunt", "wait 2", "status");
                Assert.Contains("unit 2 grunt Alive health 60/60", client);
                Assert.DoesNotContain("pickup", client);
            }
        }

        [Theory]
        [InlineData(false, "player health 100/100")]
        [InlineData(true, "player health 80/100")]
        public void AClientsCastThroughTheHostHurtsThemOnlyWithFriendlyFire(bool friendlyFire, string health)
        {
            using (var session = new Session(friendlyFire))
            {
                // The host steps into the line of the client's fireball.
                session.Host.Run("player health", "walk 0 1", "frames 40", "walk 0 0", "frames 1", "status");
                session.Client.Run("Cast:", "give staff", "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "frames 1", "fire 2");
                Assert.Contains(health, session.Host.Run("player health", "wait 1", "frames 60", "status"));
            }
        }

        [Fact]
        public void MalformedPacketsAreDroppedAndCountedAndACastFromAPlayerWhoLeftIsRefused()
        {
            using (var session = new Session())
            {
                session.Host.Run("unit 1 grunt", "spawn grunt 0 0 8", "status");
                session.Client.Run("unit 1 grunt", "spawn grunt 0 0 8", "send 00", "send 1b00", "send ffffffff", "send 1b", "give staff",
                    "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "frames 1", "fire 2", "frames 60", "status");
                string host = session.Host.Run("unit 1 grunt", "wait 5", "frames 60", "status");
                Assert.Contains("Dropped a cast from 'client-1': payload is 1 bytes, shorter than the 62 a cast needs. (1 dropped so far.)", host);
                Assert.Contains("(3 dropped so far.)", host);
                Assert.DoesNotContain("(4 dropped so far.)", host);
                // The session goes on: the cast that followed hit.
                Assert.Contains("unit 1 grunt Alive health 80/100", host);

                // A cast sent just before the client leaves arrives from a peer no longer in the roster.
                session.Client.Quit("frames 30", "fire 2");
                host = session.Host.Run("unit 1 grunt", "wait 1", "frames 60", "status");
                Assert.Contains("A cast from 'client-1' could not be attributed to a player (roster index -1), so it was drawn without resolving damage.", host);
                Assert.Contains("unit 1 grunt Alive health 80/100", host);
            }
        }

        /// <summary>A host and a client that has joined it, on a free port of this machine.</summary>
        private sealed class Session : IDisposable
        {
            internal readonly Peer Host;
            internal readonly Peer Client;

            internal Session(bool friendlyFire = false)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
                probe.Stop();
                Host = friendlyFire ? new Peer("--host", port, "--friendly-fire") : new Peer("--host", port);
                Client = new Peer("--join", port);
                Client.Run("Joined the session");
            }

            public void Dispose()
            {
                Client.Dispose();
                Host.Dispose();
            }
        }

        /// <summary>One example process, given events as the test goes and read as it prints.</summary>
        private sealed class Peer : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _printed = new StringBuilder();
            private int _read;

            internal Peer(params string[] args)
            {
                var start = new ProcessStartInfo(Fresh.Dotnet) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnholyRites.Example.dll"));
                foreach (string arg in args) start.ArgumentList.Add(arg);
                _process = Process.Start(start);
                _process.OutputDataReceived += (_, line) =>
                {
                    if (line.Data != null) lock (_printed) _printed.AppendLine(line.Data);
                };
                _process.BeginOutputReadLine();
            }

            /// <summary>Gives the events, then returns what was printed since the last call, up to the line holding the text.</summary>
            internal string Run(string until, params string[] events)
            {
                foreach (string e in events) _process.StandardInput.WriteLine(e);
                _process.StandardInput.Flush();
                for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(10))
                {
                    lock (_printed)
                    {
                        string fresh = _printed.ToString(_read, _printed.Length - _read);
                        int at = fresh.IndexOf(until, StringComparison.Ordinal);
                        if (at < 0) continue;
                        int end = fresh.IndexOf('\n', at) + 1;
                        _read += end;
                        return fresh.Substring(0, end);
                    }
                }
                lock (_printed) throw new TimeoutException("'" + until + "' was not printed:\n" + _printed.ToString(_read, _printed.Length - _read));
            }

            /// <summary>Gives the last events and waits for the process to end.</summary>
            internal void Quit(params string[] events)
            {
                foreach (string e in events) _process.StandardInput.WriteLine(e);
                _process.StandardInput.Close();
                _process.WaitForExit();
            }

            public void Dispose()
            {
                if (!_process.HasExited)
                {
                    _process.StandardInput.Close();
                    if (!_process.WaitForExit(30000)) _process.Kill();
                }
                _process.Dispose();
            }
        }
    }
}
