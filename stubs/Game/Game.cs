// Stand-in for the game itself: lays out the game folder with the plug-in, starts the web
// services' stand-ins, makes the scene's singletons, loads the plug-ins through the chainloader,
// runs frames and carries out one command a line (positions are metres on the floor).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameStandIn
{
    public sealed class Game : IDisposable
    {
        public const float FrameTime = 1f / 60f;

        private readonly WebServices services;
        private readonly StartOfRound round;
        private readonly RoundManager rounds;
        private readonly TimeOfDay clock;
        private readonly GameNetworkManager network;
        private readonly DissonanceComms comms;
        private readonly NetworkManager netManager;
        private readonly List<GameObject> nodes = new List<GameObject>();
        private readonly Stopwatch realClock = Stopwatch.StartNew();
        private double realFrames;
        private bool realTime;

        /// <summary>Paces frames to the wall clock, as the game runs; off, frames run as fast as they can.</summary>
        public bool RealTime
        {
            get => realTime;
            set
            {
                realTime = value;
                realFrames = 0;
                realClock.Restart();
            }
        }
        public bool Quit { get; private set; }

        /// <summary>hostPort above 0 accepts clients there; clientPort above 0 joins that host instead.</summary>
        public Game(string root, int hostPort, int clientPort, string geminiKey, string azureKey, string withheldModel, Action<string> output)
        {
            World.Reset();
            World.Output = output;
            Paths.GameRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.CachePath);
            foreach (string file in new[] { "NemesisMod.dll", "nemesisbundle" })
            {
                string built = Path.Combine(AppContext.BaseDirectory, file);
                if (File.Exists(built)) File.Copy(built, Path.Combine(Paths.PluginPath, file), true);
            }
            services = new WebServices(geminiKey, azureKey, withheldModel);

            Chainloader.LoadPlugins(Paths.PluginPath);

            round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            rounds = new GameObject("RoundManager").AddComponent<RoundManager>();
            clock = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            comms = new GameObject("DissonanceComms").AddComponent<DissonanceComms>();
            netManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (clientPort > 0) netManager.StartClient(clientPort);
            else netManager.StartHost(hostPort);
            World.Print($"[JOGO] Pasta do jogo: {Paths.GameRootPath} | {(netManager.IsHost ? "host" : "cliente " + netManager.LocalClientId)}");
        }

        public void Dispose()
        {
            services.Dispose();
            UnityEngine.Object.Destroy(netManager.gameObject);
            World.Step(FrameTime);
        }

        public void Advance(float seconds)
        {
            for (float t = 0f; t < seconds - FrameTime / 2f; t += FrameTime) Frame();
        }

        /// <summary>
        /// Each frame advances the world by exactly FrameTime, a sixtieth of a second, whereas in
        /// Unity each frame's Time.deltaTime is the wall-clock time the frame took; with RealTime
        /// on, this method sleeps only while the frames run ahead of the wall clock, and it never
        /// shortens a frame that ran late.
        /// </summary>
        public void Frame()
        {
            World.Step(FrameTime);
            if (!RealTime) return;
            realFrames++;
            int ahead = (int)(realFrames * FrameTime * 1000 - realClock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }

        #region Commands
        public void Execute(string line)
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            Func<int, float> num = i => float.Parse(w[i], CultureInfo.InvariantCulture);
            Func<int, int, Vector3> at = (ix, iz) => new Vector3(num(ix), 0f, num(iz));
            switch (w[0])
            {
                case "player":
                    AddPlayer(w[1], ulong.Parse(w[2]), at(3, 4), w.Length > 5 && w[5] == "local");
                    break;
                case "node":
                    GameObject node = Place(new GameObject("AINode"), at(1, 2));
                    nodes.Add(node);
                    if (!round.inShipPhase) rounds.insideAINodes = nodes.ToArray();
                    break;
                case "door":
                    GameObject door = Place(new GameObject("Porta"), at(1, 2));
                    door.AddComponent<DoorLock>().isLocked = w.Length > 3 && w[3] == "locked";
                    door.AddComponent<AnimatedObjectTrigger>();
                    break;
                case "wall":
                    GameObject wall = Place(new GameObject("Parede") { layer = 8 }, at(1, 2));
                    BoxCollider box = wall.AddComponent<BoxCollider>();
                    box.center = new Vector3(0f, 1.5f, 0f);
                    box.size = new Vector3(num(3), 3f, num(4));
                    break;
                case "move":
                    Player(w[1]).transform.position = at(2, 3);
                    break;
                case "look":
                    PlayerControllerB looker = Player(w[1]);
                    looker.playerEye.LookAt(new Vector3(num(2), looker.playerEye.position.y, num(3)));
                    break;
                case "flashlight":
                    SetFlashlight(Player(w[1]), w[2] == "held", w[3] == "on");
                    break;
                case "land":
                    round.inShipPhase = false;
                    rounds.insideAINodes = nodes.ToArray();
                    World.LevelLoaded = true;
                    clock.normalizedTimeOfDay = 0f;
                    World.Print("[JOGO] Alavanca puxada: a nave pousou.");
                    break;
                case "time":
                    clock.normalizedTimeOfDay = num(1);
                    break;
                case "leave":
                    round.inShipPhase = true;
                    World.LevelLoaded = false;
                    World.Print("[JOGO] A nave decolou.");
                    break;
                case "say":
                    comms.Say(Path.GetFullPath(w[1]));
                    break;
                case "hit":
                    Hit(Player(w[1]));
                    break;
                case "wait":
                    Advance(num(1));
                    break;
                case "status":
                    Status();
                    break;
                case "quit":
                    Quit = true;
                    break;
                default:
                    World.Print($"[JOGO] Comando desconhecido: {line}");
                    break;
            }
        }

        private static GameObject Place(GameObject go, Vector3 position)
        {
            go.transform.position = position;
            return go;
        }

        private static PlayerControllerB Player(string name) =>
            UnityEngine.Object.FindObjectsOfType<PlayerControllerB>().First(p => p.playerUsername == name);

        private void AddPlayer(string name, ulong id, Vector3 position, bool local)
        {
            PlayerControllerB player = Place(new GameObject(name), position).AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.playerClientId = id;
            GameObject eye = new GameObject("PlayerEye");
            eye.transform.SetParent(player.transform);
            eye.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            player.playerEye = eye.transform;
            round.allPlayerScripts = round.allPlayerScripts.Append(player).ToArray();
            if (local) network.localPlayerController = player;
        }

        private static void SetFlashlight(PlayerControllerB player, bool held, bool on)
        {
            FlashlightItem light = player.GetComponentInChildren<FlashlightItem>();
            if (light == null)
            {
                GameObject item = new GameObject("Lanterna");
                item.transform.SetParent(player.transform);
                light = item.AddComponent<FlashlightItem>();
            }
            player.currentlyHeldObjectServer = held ? light : null;
            player.ItemSlots[1] = held ? null : light;
            light.SwitchFlashlight(on);
        }

        private static void Hit(PlayerControllerB player)
        {
            foreach (MonoBehaviour target in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b is IHittable))
            {
                Vector3 toTarget = target.transform.position - player.transform.position;
                if (toTarget.magnitude > 2.5f) continue;
                bool landed = ((IHittable)target).Hit(1, toTarget.normalized, player, true, 1);
                World.Print($"[GOLPE] {player.playerUsername} acertou {target.gameObject.name}: {(landed ? "sim" : "ignorado")}");
            }
        }

        private void Status()
        {
            World.Print(string.Format(CultureInfo.InvariantCulture, "[STATUS] hora {0:F3} | nave {1}", clock.normalizedTimeOfDay, round.inShipPhase ? "em orbita" : "pousada"));
            MonoBehaviour creature = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "NemesisCreature" || b.GetType().Name == "NemesisClientMirror");
            if (creature == null)
            {
                World.Print("[STATUS] nenhum Nemesis");
            }
            else
            {
                Animator animator = creature.GetComponentInChildren<Animator>();
                AudioSource breathing = creature.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(s => s.loop);
                string model = creature.GetComponentInChildren<Renderer>() != null ? "modelo" : "capsula";
                string bools = animator != null ? string.Join(" ", animator.TrueBools) : "";
                string breath = breathing == null ? "sem respiracao" : string.Format(CultureInfo.InvariantCulture, "respiracao {0} pitch {1:F2} volume {2:F2}",
                    breathing.isPlaying ? "tocando" : breathing.isPaused ? "pausada" : "parada", breathing.pitch, breathing.volume);
                World.Print($"[STATUS] {creature.GetType().Name} ({model}) em {creature.transform.position} | animacao: {(bools == "" ? "parado" : bools)} | {breath}");
            }
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                FlashlightItem light = p.GetComponentInChildren<FlashlightItem>();
                string lantern = light == null ? "sem lanterna" : string.Format(CultureInfo.InvariantCulture, "lanterna {0} {1} carga {2:F2}",
                    p.currentlyHeldObjectServer == light ? "na mao" : "no bolso", light.isBeingUsed ? "ligada" : "desligada", light.insertedBattery.charge);
                World.Print($"[STATUS] jogador {p.playerUsername} em {p.transform.position} | {(p.isPlayerDead ? "morto" : "vivo")} | {lantern}");
            }
            foreach (DoorLock door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
            {
                AnimatedObjectTrigger trigger = door.GetComponent<AnimatedObjectTrigger>();
                World.Print($"[STATUS] porta em {door.transform.position} | {(trigger.boolValue ? "aberta" : "fechada")}{(door.isLocked ? " trancada" : "")}");
            }
        }
        #endregion
    }
}
