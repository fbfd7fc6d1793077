/*
 * Checks the plug-in's first and second starts on one folder, when and where the single creature
 * appears after landing, and how it patrols with nobody near. Tests share nothing except in J1,
 * where the second run reuses the first run's Root so it reads the config and memory files the
 * first one wrote.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>J1 to J3: the plug-in's start, the creature's arrival and its patrol.</summary>
    public class StartTests
    {
        [Fact]
        public void J1_FirstStartWritesPlaceholdersAndSeedsMemory_NextStartReadsKeyAndMemory()
        {
            string root;
            using (GameRun first = new GameRun().Start())
            {
                root = first.Root;
                string cfg = File.ReadAllText(first.ConfigFile);
                // On a first start the config must hold placeholder keys and a default region, a
                // new memory file is logged and the model loads.
                Assert.Contains("GeminiApiKey = COLE_SUA_CHAVE_GEMINI_AQUI", cfg);
                Assert.Contains("AzureSpeechKey = COLE_SUA_CHAVE_AZURE_AQUI", cfg);
                Assert.Contains("AzureSpeechRegion = brazilsouth", cfg);
                Assert.True(first.Saw("Novo arquivo de memoria criado"));
                Assert.True(first.Saw("Modelo 3D e animacoes carregados"));
                Assert.True(first.WaitFor("Conectado com sucesso ao sistema de voz", 3f));
                // Only the Gemini placeholder is replaced, and one memory line is appended, which
                // the second start must report as two old memories.
                File.WriteAllText(first.ConfigFile, cfg.Replace("COLE_SUA_CHAVE_GEMINI_AQUI", GameRun.GeminiKey));
                File.AppendAllText(first.MemoryFile, "Ana fugiu pela porta dos fundos.\n");
            }

            using (GameRun second = new GameRun(root).Start())
            {
                Assert.True(second.Saw("2 memorias antigas carregadas"));
                second.Run("player Ana 0 100 100 local");
                second.SpawnAt(5f, 5f);
                // The arrival speech reaches Gemini with the key set, and its prompt carries the memory.
                Assert.True(second.WaitFor("[NEMESIS IA] Fala espontanea", 10f));
                Assert.True(second.Saw("eu lembro: Ana fugiu pela porta dos fundos"));
            }
        }

        [Fact]
        public void J2_OneCreatureAppearsAtANodeAt333PmAfterLanding()
        {
            using (GameRun run = new GameRun().Start())
            {
                // Three nodes and a landing; at time 0.47 nothing spawns, at 0.471875 exactly one
                // spawn line names one of the three nodes, and five seconds later exactly one
                // NemesisCreature exists.
                run.Run("player Ana 0 100 100 local", "node 5 5", "node -20 15", "node 10 -25", "land");
                run.Game.Advance(3f);
                run.Run("time 0.47");
                run.Game.Advance(3f);
                Assert.Null(run.Creature);

                run.Run("time 0.471875");
                run.Game.Advance(1.5f);
                Assert.Equal(1, run.Count("[NEMESIS SPAWN]"));
                Assert.Contains(run.Lines, l => l.Contains("materializada em: (5.00, 0.00, 5.00)") || l.Contains("(-20.00, 0.00, 15.00)") || l.Contains("(10.00, 0.00, -25.00)"));
                run.Game.Advance(5f);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<UnityEngine.MonoBehaviour>(), b => b.GetType().Name == "NemesisCreature");
            }
        }

        [Fact]
        public void J2_NoCreatureWhenTheShipLeavesBefore333Pm()
        {
            using (GameRun run = new GameRun().Start())
            {
                run.Run("player Ana 0 100 100 local", "node 5 5", "land");
                run.Game.Advance(2f);
                // The ship leaves before the clock is moved past 3:33 PM, so the later time spawns
                // nothing.
                run.Run("leave", "time 0.5");
                run.Game.Advance(5f);
                Assert.True(run.Saw("Nave decolou antes das 3:33 PM"));
                Assert.Null(run.Creature);
            }
        }

        [Fact]
        public void J2_ARoundManagerGoneMidWaitLetsTheNextLandingSpawn()
        {
            using (GameRun run = new GameRun().Start())
            {
                run.Run("player Ana 0 100 100 local", "node 5 5", "land");
                run.Game.Advance(2f);
                // Leaving to the menu unloads the round's RoundManager while the creature is awaited; the next match makes a new one.
                UnityEngine.GameObject[] nodes = RoundManager.Instance.insideAINodes;
                UnityEngine.Object.Destroy(RoundManager.Instance.gameObject);
                run.Game.Advance(2f);
                run.Run("leave");
                run.Game.Advance(1f);
                RoundManager next = new UnityEngine.GameObject("RoundManager").AddComponent<RoundManager>();
                run.Run("land");
                // The saved nodes are handed to the new RoundManager only after land, and the
                // spawn still finds the single node at (5, 5).
                next.insideAINodes = nodes;
                run.Run("time 0.5");
                run.Game.Advance(3f);
                Assert.True(run.Saw("[NEMESIS SPAWN] 3:33 PM! Entidade unica materializada em: (5.00, 0.00, 5.00)"));
            }
        }

        [Fact]
        public void J3_WithNoPlayerInReachItWalksTowardAnAiNode()
        {
            using (GameRun run = new GameRun().Start())
            {
                run.Run("player Ana 0 100 100 local");
                run.SpawnAt(0f, 0f);
                run.Run("node 20 0");
                float farthest = 0f;
                // Frames are stepped one at a time, at most 1800, stopping once the creature's x
                // reaches 10, halfway to the node.
                for (int frame = 0; frame < 30 * 60 && farthest < 10f; frame++)
                {
                    run.Game.Frame();
                    farthest = System.Math.Max(farthest, run.Creature.transform.position.x);
                }
                // At 2.5 m/s toward the other node, chosen anew every 6 s.
                Assert.True(farthest >= 10f, farthest.ToString());
                // The walk must also play step sounds.
                Assert.True(run.Saw("[SOM] NemesisEntity: step_"));
            }
        }
    }
}
