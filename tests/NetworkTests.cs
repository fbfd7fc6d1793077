/*
 * Runs a second game as its own dotnet process, host or client, next to the in-test GameRun, so
 * tests can check what passes between the two machines of a match: the client's mirror of the
 * host's creature, a kill aimed at one client, a hit on the mirror and a voice phrase sent from
 * the client. GameProcess reaches its process only through commands written to standard input, and
 * it gathers standard output lines under a lock for Saw and Count to search. Each test pairs one
 * GameProcess with one GameRun on the same port, in either role, and waits with WaitFor or
 * RunUntil because the other side runs in real time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>A game stand-in in a process of its own, host or client: the other machine of the match.</summary>
    public sealed class GameProcess : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Every output line of the process, added on the reader's thread; all reads and writes
        /// lock on this list.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        public int Port { get; }
        public string Root { get; }

        public static GameProcess Host(params string[] commands) => new GameProcess("--host", FreePort(), commands);

        public static GameProcess Client(int port, params string[] commands) => new GameProcess("--client", port, commands);

        public static int FreePort()
        {
            // Binding to port 0 makes the OS choose a free loopback port; the port is read and the
            // listener stopped so the game can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private GameProcess(string role, int port, string[] commands)
        {
            Port = port;
            // The process gets the Root of a new GameRun on which WithKeys was called, and is
            // passed that folder with --root.
            Root = new GameRun().WithKeys().Root;

            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Each value goes into ArgumentList as one argument, so paths with spaces need no
            // quoting.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Game.dll"), "--root", Root, role, Port.ToString(), "--gemini-key", GameRun.GeminiKey, "--azure-key", GameRun.AzureKey })
            {
                info.ArgumentList.Add(arg);
            }
            process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so no line is lost; a null Data
            // marks the end of the stream and is skipped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // Waits up to 300 × 50 ms, 15 s, for the line that reports the game folder before
            // sending the first commands; if it never comes they are sent anyway.
            for (int i = 0; i < 300 && !Saw("[JOGO] Pasta do jogo"); i++) Thread.Sleep(50);
            Send(commands);
        }

        public bool Saw(string text) => Count(text) > 0;

        public int Count(string text)
        {
            lock (lines) return lines.Count(l => l.Contains(text));
        }

        public void Send(params string[] commands)
        {
            foreach (string command in commands) process.StandardInput.WriteLine(command);
            // Flush pushes the commands to the process at once instead of leaving them buffered.
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            Send("quit");
            // Asks the game to quit and gives it 5 s before killing the whole process tree.
            if (!process.WaitForExit(5000)) process.Kill(true);
        }
    }

    /// <summary>J2 on a client, J12, J14, J15 and J16: a host and a client, each its own player.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Searched by type name on every read, so it becomes null once the mirror object is
        /// destroyed, and FirstOrDefault gives null when none exists.
        /// </summary>
        private static MonoBehaviour Mirror =>
            UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "NemesisClientMirror");

        [Fact]
        public void J14_TheClientsMirrorFollowsTheHostsCreatureAndSoundsLikeIt()
        {
            // The host's local player Ana stands far off and Bia stands in a pillar by a node; the
            // client sees the same two players with Bia as its local one.
            using (GameProcess host = GameProcess.Host("player Ana 0 100 100 local", "player Bia 1 0 0", "wall 0 0 0.6 0.6", "node 8 0", "land"))
            using (GameRun client = new GameRun().Start(realTime: true, clientPort: host.Port))
            {
                client.Run("player Ana 0 100 100", "player Bia 1 0 0 local", "land", "time 0.5");
                client.Game.Advance(1f);
                // Both sides set the time to 0.5 after landing, the same step that brings the
                // creature in the spawn tests.
                host.Send("time 0.5");
                Assert.True(client.WaitFor("[NEMESIS CLIENTE] Espelho criado! Modelo3D carregado = True", 10f));
                Assert.True(client.WaitFor("[SOM] NemesisClientMirror: breathing (3.0 s) volume 0.55 pitch 1.00 em loop", 2f));
                Assert.True(client.WaitFor("[SOM] NemesisClientMirror: chase_start", 10f));
                // The host's creature ends 1.2 m from Bia, who stands in a pillar out of its reach.
                Assert.True(client.RunUntil(() => Vector3.Distance(Mirror.transform.position, new Vector3(1.2f, 0f, 0f)) < 0.05f, 10f));
                Assert.True(Mirror.GetComponentInChildren<Animator>() != null);

                // The level's navigation leaves with the ship: the host's creature goes quiet and the mirror stays gone.
                host.Send("leave");
                // Waits until the host logs the ship's departure; after the client leaves too, no
                // mirror remains and only one was ever created.
                Assert.True(client.RunUntil(() => host.Saw("[JOGO] A nave decolou."), 5f));
                client.Game.Advance(0.5f);
                client.Run("leave");
                client.Game.Advance(2f);
                Assert.Null(Mirror);
                Assert.Equal(1, client.Count("Espelho criado!"));

                // J2: never on a client.
                Assert.False(client.Saw("[NEMESIS SPAWN]"));
                Assert.Null(client.Creature);
            }
        }

        [Fact]
        public void Mirror_IsACapsuleWhenTheClientHasNoBundle()
        {
            // The client's bundle is renamed only around Start, so the client starts without it;
            // finally moves it back even if Start throws, so later tests find it.
            string bundle = Path.Combine(AppContext.BaseDirectory, "nemesisbundle");
            using (GameProcess host = GameProcess.Host("player Ana 0 100 100 local", "node 0 0", "node 20 0", "land", "time 0.5"))
            {
                GameRun client = new GameRun();
                File.Move(bundle, bundle + ".fora");
                try
                {
                    client.Start(realTime: true, clientPort: host.Port);
                }
                finally
                {
                    File.Move(bundle + ".fora", bundle);
                }
                // The client is disposed only after the bundle is back in place.
                using (client)
                {
                    client.Run("player Ana 0 100 100 local");
                    // Without the model the mirror falls back to a silhouette, still follows the
                    // host's creature more than 3 m within 15 s, has no Renderer and exactly one
                    // Collider, inactive ones included.
                    Assert.True(client.WaitFor("[NEMESIS CLIENTE] Espelho criado! Modelo3D carregado = False", 10f));
                    Assert.True(client.WaitFor("Usando silhueta fallback", 2f));
                    Vector3 first = Mirror.transform.position;
                    Assert.True(client.RunUntil(() => Vector3.Distance(first, Mirror.transform.position) > 3f, 15f));
                    Assert.Null(Mirror.GetComponentInChildren<Renderer>());
                    Assert.Single(Mirror.GetComponentsInChildren<Collider>(true));
                }
            }
        }

        [Fact]
        public void J15_AKillReachesOnlyTheClientWhoseLocalPlayerHasThatId()
        {
            // Caio, id 2, stands at the origin by a node and Bia, id 1, 15 m away; the client's
            // local player is Bia, so a kill sent to client 2 must kill no one here, although the
            // mirror plays Attack.
            using (GameProcess host = GameProcess.Host("player Ana 0 100 100 local", "player Caio 2 0 0", "player Bia 1 0 15", "node 6 0", "land"))
            using (GameRun client = new GameRun().Start(realTime: true, clientPort: host.Port))
            {
                client.Run("player Caio 2 0 0", "player Bia 1 0 15 local");
                host.Send("time 0.5");
                Assert.True(client.RunUntil(() => host.Saw("[NEMESIS REDE] Morte enviada ao cliente 2"), 15f));
                client.Game.Advance(1f);
                Assert.False(client.Saw("[MORTE]"));
                Assert.True(Mirror.GetComponentInChildren<Animator>().triggers["Attack"] >= 1);

                // With Caio moved far off, Bia becomes the target; her death arrives together with
                // the host's order line, while Caio, a remote player on the client, stays alive.
                host.Send("move Caio 200 200");
                Assert.True(client.WaitFor("[MORTE] Bia morreu (Mauling", 15f));
                Assert.True(client.Saw("[NEMESIS REDE] O Host ordenou: o Nemesis matou voce!"));
                Assert.False(GameRun.Player("Caio").isPlayerDead);
            }
        }

        [Fact]
        public void J16_AClientsHitOnTheMirrorHitsTheHostsCreature()
        {
            using (GameProcess host = GameProcess.Host("player Ana 0 100 100 local", "player Bia 1 0 0", "wall 0 0 0.6 0.6", "node 6 0", "land", "time 0.5"))
            using (GameRun client = new GameRun().Start(realTime: true, clientPort: host.Port))
            {
                client.Run("player Bia 1 0 0 local");
                // Waits until the mirror is within 2 m of Bia in her pillar, so the hit can reach
                // it.
                Assert.True(client.RunUntil(() => Mirror != null && Vector3.Distance(Mirror.transform.position, Vector3.zero) < 2f, 15f));
                client.Run("hit Bia");
                Assert.True(client.Saw("[GOLPE] Bia acertou NemesisClientMirror: sim"));
                // The hit must go on to the host as client 1's hit, and the host writes the grudge
                // into the memory file under its own Root.
                Assert.True(client.RunUntil(() => host.Saw("Nova lembranca gravada para sempre: ("), 10f));
                Assert.True(host.Saw("[NEMESIS REDE] Cliente 1 acertou o espelho (Bia)."));
                Assert.Contains("Bia ousou atacar o Nemesis. Guarda rancor mortal dele.", File.ReadAllText(Path.Combine(host.Root, "BepInEx", "config", "Nemesis_LongTermMemory.txt")));
            }
        }

        [Fact]
        public void J12_AClientsVoiceNearTheMirrorIsAnsweredByTheHostNamingThatPlayer()
        {
            // Roles swap here: the in-test GameRun is the host on a free port and the process is
            // the client.
            int port = GameProcess.FreePort();
            using (GameRun host = new GameRun().WithKeys().Start(hostPort: port))
            using (GameProcess client = GameProcess.Client(port, "player Ana 0 100 100", "player Bia 1 0 0 local"))
            {
                host.Run("player Ana 0 100 100 local", "player Bia 1 0 0", "wall 0 0 0.6 0.6");
                VoiceTests.ArriveAndGoQuiet(host, 8f, 0f);
                Assert.True(host.RunUntil(() => client.Saw("[NEMESIS CLIENTE] Espelho criado!") && client.Saw("Conectado com sucesso ao sistema de voz"), 5f));
                // Remote voice sounds heard so far are counted, so a later reply can be told from
                // earlier ones.
                int heard = client.Count("[SOM] NemesisClientMirror: NemesisRemoteVoice");

                // The host's game stands still in its own 4 s recording until the client's phrase has come.
                host.Game.RealTime = false;
                // With RealTime off the host moves only on Frame or Advance; Ana's recording opens
                // the host's 4 s listening window on the next frame.
                host.Run($"say {host.Wav("ana.wav", 2f, 3.5f)}");
                Thread.Sleep(100);
                host.Game.Frame();
                Assert.True(host.Saw("[NEMESIS OUVIDO] Voz detectada! Escutando por 4 segundos"));
                client.Send($"say {host.Wav("bia.wav", 1.5f, 3.5f)}");
                // The client's phrase goes out while the host is stopped inside that window;
                // polling up to 10 s for the client's send line, then 300 ms more, lets it reach
                // the host before the next frame.
                for (int i = 0; i < 200 && !client.Saw("[NEMESIS REDE] Enviando fala 16kHz ao Host ("); i++) Thread.Sleep(50);
                Thread.Sleep(300);
                host.Game.Frame();
                Assert.True(host.Saw("[NEMESIS REDE] Fala recebida do cliente 1"));
                host.Game.Advance(4f);

                // Only the client's phrase is answered; the host's own is dropped while that reply is made.
                host.Game.RealTime = true;
                // Back in real time, waits up to 20 s for one remote voice sound more than counted
                // earlier.
                Assert.True(host.RunUntil(() => client.Count("[SOM] NemesisClientMirror: NemesisRemoteVoice") > heard, 20f));
                Assert.True(host.Saw("[NEMESIS OUVIDO] Bia disse: \"Eu falei por 1,5 segundos em 1 trecho.\""));
                Assert.True(host.Saw("Resposta gerada (gemini-3.5-flash-lite): Bia, eu ouvi voce dizer"));
                Assert.True(client.Saw("[NEMESIS CLIENTE] Reproduzindo voz 3D do Nemesis!"));
                host.Game.Advance(2f);
                // Two more seconds pass and no line reports what Ana said.
                Assert.False(host.Saw("Ana disse"));
            }
        }
    }
}
