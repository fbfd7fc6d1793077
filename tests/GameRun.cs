using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GameStandIn;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>One start of the game stand-in, in this process, with the plug-in in a fresh game folder.</summary>
    public sealed class GameRun : IDisposable
    {
        public const string GeminiKey = "gemini-teste";
        public const string AzureKey = "azure-teste";

        private readonly List<string> lines = new List<string>();
        public string Root { get; }
        public Game Game { get; private set; }

        public GameRun(string root = null)
        {
            Root = root ?? Path.Combine(Path.GetTempPath(), "nemesis-tests", Guid.NewGuid().ToString("N"));
        }

        public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "nemesismod.nemesis.cfg");
        public string MemoryFile => Path.Combine(Root, "BepInEx", "config", "Nemesis_LongTermMemory.txt");

        /// <summary>Writes the keys into the .cfg before the start, as a user would.</summary>
        public GameRun WithKeys(string gemini = GeminiKey, string azure = AzureKey)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, $"[Chaves]\nGeminiApiKey = {gemini}\nAzureSpeechKey = {azure}\n");
            return this;
        }

        /// <summary>Starts the game; with a host port clients may join it, with a client port it joins the host listening there.</summary>
        public GameRun Start(bool realTime = false, string withheldModel = null, int seed = 7, int clientPort = 0, int hostPort = 0)
        {
            UnityEngine.Random.InitState(seed);
            lock (lines) lines.Clear();
            Game = new Game(Root, hostPort, clientPort, GeminiKey, AzureKey, withheldModel, Record) { RealTime = realTime };
            return this;
        }

        private void Record(string line)
        {
            lock (lines) lines.Add(line);
        }

        public string[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        public bool Saw(string text) => Lines.Any(l => l.Contains(text));

        public int Count(string text) => Lines.Count(l => l.Contains(text));

        public void Run(params string[] commands)
        {
            foreach (string command in commands) Game.Execute(command);
        }

        /// <summary>Runs frames until that many lines hold the text, for at most the given seconds of the game and of the clock.</summary>
        public bool WaitFor(string text, float seconds, int times = 1) => RunUntil(() => Count(text) >= times, seconds);

        public bool RunUntil(Func<bool> done, float seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            float elapsed = 0f;
            while (!done())
            {
                if (elapsed > seconds && clock.Elapsed.TotalSeconds > seconds) return false;
                Game.Frame();
                elapsed += Game.FrameTime;
            }
            return true;
        }

        public MonoBehaviour Creature =>
            UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "NemesisCreature");

        public float DistanceTo(string player) =>
            Vector3.Distance(Creature.transform.position, Player(player).transform.position);

        public static GameNetcodeStuff.PlayerControllerB Player(string name) =>
            UnityEngine.Object.FindObjectsOfType<GameNetcodeStuff.PlayerControllerB>().First(p => p.playerUsername == name);

        /// <summary>Lands and lets the creature appear at the only node given.</summary>
        public void SpawnAt(float x, float z)
        {
            Run($"node {x} {z}", "land", "time 0.5");
            if (!WaitFor("[NEMESIS SPAWN]", 3f)) throw new Exception("O Nemesis nao apareceu");
            Game.Frame();
        }

        /// <summary>A 48 kHz WAV: a 220 Hz tone of that amplitude for the voiced seconds, then silence.</summary>
        public string Wav(string name, float voicedSeconds, float totalSeconds, float amplitude = 0.3f)
        {
            string path = Path.Combine(Root, name);
            using (var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(48000, 16, 1)))
            {
                for (int i = 0; i < (int)(totalSeconds * 48000); i++)
                {
                    float sample = i < voicedSeconds * 48000 ? amplitude * (float)Math.Sin(2 * Math.PI * 220 * i / 48000) : 0f;
                    writer.WriteSample(i == 0 ? Math.Max(sample, amplitude) : sample);
                }
            }
            return path;
        }

        public void Dispose()
        {
            Game?.Dispose();
            World.Output = Console.WriteLine;
        }
    }
}
