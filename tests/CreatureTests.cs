/*
 * Drives the creature inside one game run with text commands and simulated time, then checks its
 * position, its IsRunning animator flag, its audio sources and the log lines to pin down how it
 * treats dark and lit players, flashlights, doors and hits. Each test opens its own GameRun,
 * places players, walls, nodes and doors, spawns the creature at a point, advances the clock and
 * asserts on what followed. Order matters inside a test: a command issued after an Advance acts on
 * the state that advance produced, and several checks compare a position captured before a step
 * with one taken after it.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>J4 to J9: what the creature does to the players inside the facility, and the rules it rests on.</summary>
    public class CreatureTests
    {
        /// <summary>
        /// Reads IsRunning from the first Animator under the creature; the tests use it to tell a
        /// sprint or chase from a walk or a stand.
        /// </summary>
        private static bool Running(GameRun run) => run.Creature.GetComponentInChildren<Animator>().GetBool("IsRunning");

        /// <summary>
        /// Takes the first looping AudioSource under the creature, inactive ones included, as the
        /// breathing sound; First throws if there is none.
        /// </summary>
        private static AudioSource Breathing(GameRun run) => run.Creature.GetComponentsInChildren<AudioSource>(true).First(s => s.loop);

        [Fact]
        public void J4_DarkPlayerIsStaredAtThenChasedAndKilled()
        {
            using (GameRun run = new GameRun().Start())
            {
                // Ana has no flashlight, so she is a dark player; after 1.5 s the creature must
                // still be at its spawn x to two decimals, staring, with no chase_start logged
                // yet.
                run.Run("player Ana 0 0 0 local");
                run.SpawnAt(15f, 0f);
                run.Game.Advance(1.5f);
                Assert.Equal(15f, run.Creature.transform.position.x, 2);
                Assert.False(run.Saw("chase_start"));

                Assert.True(run.WaitFor("[MORTE] Ana", 10f));
                // The chase_start line must come before the death line in the log, so the stare
                // leads into a chase and only then the kill.
                Assert.True(Array.FindIndex(run.Lines, l => l.Contains("chase_start")) < Array.FindIndex(run.Lines, l => l.Contains("[MORTE] Ana")));
                Assert.True(run.Saw("Nemesis atacou e matou Ana na escuridao"));
            }
        }

        [Fact]
        public void J5_LitPlayerIsGlaredAtKeptAtADistanceAndStartlesItWithTheLight()
        {
            using (GameRun run = new GameRun().Start())
            {
                // A held, lit flashlight aimed at (0, -10), away from the creature, makes Ana a
                // lit player; the creature keeps its 15 m and faces her, its forward x near -1
                // because she lies toward -x.
                run.Run("player Ana 0 0 0 local", "flashlight Ana held on", "look Ana 0 -10");
                run.SpawnAt(15f, 0f);
                run.Game.Advance(2f);
                Assert.Equal(15f, run.DistanceTo("Ana"), 1);
                Assert.True(run.Creature.transform.forward.x < -0.9f, "encara o jogador");

                // Walking Ana 7 m closer must not draw it in: it gives ground so the gap stays
                // between 10.5 and 13 m, and it does not run.
                run.Run("move Ana 7 0");
                run.Game.Advance(1f);
                Assert.InRange(run.DistanceTo("Ana"), 10.5f, 13f);
                Assert.False(Running(run));

                // The light aimed at it within 11.5 m: a sprint away.
                Vector3 before = run.Creature.transform.position;
                // Ana is put 5 m from the creature and aims at a point 10 m past it, so the beam
                // is on it; half a second later it must be running and more than 4 m from where it
                // stood.
                run.Run($"move Ana {before.x - 5f} 0", $"look Ana {before.x + 10f} 0");
                run.Game.Advance(0.5f);
                Assert.True(Running(run));
                Assert.True(Vector3.Distance(before, run.Creature.transform.position) > 4f);

                // Then it comes back to circle at stalking distance.
                run.Run("look Ana 0 -10");
                run.Game.Advance(6f);
                Assert.InRange(run.DistanceTo("Ana"), 12.5f, 17.5f);
                Assert.False(run.Saw("[MORTE]"));
            }
        }

        [Fact]
        public void J6_TwelveSecondsLitWithin18mSwitchesTheFlashlightOffAndDrainsIt()
        {
            using (GameRun run = new GameRun().Start())
            {
                run.Run("player Ana 0 0 0 local", "flashlight Ana held on", "look Ana 0 -10");
                run.SpawnAt(15f, 0f);
                FlashlightItem light = GameRun.Player("Ana").GetComponentInChildren<FlashlightItem>();
                // After 11.5 s lit at 15 m the flashlight is still on; the next second carries it
                // past the 12 s limit.
                run.Game.Advance(11.5f);
                Assert.True(light.isBeingUsed);

                run.Game.Advance(1f);
                Assert.False(light.isBeingUsed);
                // The battery charge must then read 0.85 to three decimals, together with the log
                // line that reports the light put out.
                Assert.Equal(0.85f, light.insertedBattery.charge, 3);
                Assert.True(run.Saw("Nemesis apagou a lanterna de Ana nas sombras"));
            }
        }

        [Fact]
        public void J7_AnUnlockedDoorAheadIsOpenedWithAPause_ALockedOneStaysShut()
        {
            using (GameRun run = new GameRun().Start())
            {
                run.SpawnAt(0f, 0f);
                // The node at x 20 takes the creature from the origin through the unlocked door at
                // x 10; the locked door at (10, 0, 3) stands beside that route.
                run.Run("node 20 0", "door 10 0", "door 10 3 locked");
                Assert.True(run.WaitFor("[PORTA] Porta em (10.00, 0.00, 0.00) aberta", 30f));
                Vector3 atOpening = run.Creature.transform.position;
                // When the door's open line appears the creature must be 3.2 to 4.5 m from it, and
                // 0.4 s later it must not have moved at all, which is the pause.
                Assert.InRange(Vector3.Distance(atOpening, new Vector3(10f, 0f, 0f)), 3.2f, 4.5f);
                run.Game.Advance(0.4f);
                Assert.Equal(atOpening, run.Creature.transform.position);

                // Over 30 more seconds no line names the locked door, and exactly one
                // AnimatedObjectTrigger has boolValue set.
                run.Game.Advance(30f);
                Assert.False(run.Saw("[PORTA] Porta em (10.00, 0.00, 3.00)"));
                Assert.Single(UnityEngine.Object.FindObjectsOfType<AnimatedObjectTrigger>(), t => t.boolValue);
            }
        }

        [Fact]
        public void J8_AHitStunsItNotesAGrudgeAndIgnoresHitsMeanwhile()
        {
            using (GameRun run = new GameRun().Start())
            {
                // Ana stands in a pillar, so she is hunted but never in sight for an attack.
                run.Run("player Ana 0 0 0 local", "wall 0 0 0.6 0.6");
                // Spawned 6 m away, it must close to under 2 m within 5 s and still kill no one.
                run.SpawnAt(6f, 0f);
                run.Game.Advance(5f);
                Assert.True(run.DistanceTo("Ana") < 2f);
                Assert.False(run.Saw("[MORTE]"));

                // The first hit lands, and half a second later the breathing loop has stopped,
                // which is the stun.
                run.Run("hit Ana");
                Assert.True(run.Saw("[GOLPE] Ana acertou NemesisEntity: sim"));
                run.Game.Advance(0.5f);
                Assert.False(Breathing(run).isPlaying);
                // A second hit during the stun is logged as ignorado and adds no second grudge:
                // the grudge line is counted once, written to the memory file and announced once.
                run.Run("hit Ana");
                Assert.True(run.Saw("[GOLPE] Ana acertou NemesisEntity: ignorado"));
                Assert.Equal(1, run.Count("ousou atacar o Nemesis"));
                Assert.Contains("Ana ousou atacar o Nemesis. Guarda rancor mortal dele.", File.ReadAllText(run.MemoryFile));
                Assert.True(run.Saw("O jogador Ana agrediu o Nemesis com uma arma na instalacao!"));

                // Two more seconds end the stun, and the breathing loop plays again.
                run.Game.Advance(2f);
                Assert.True(Breathing(run).isPlaying);
            }
        }

        [Fact]
        public void J9_BreathingLoopsQuickerWhileHunting_FootstepsLouderWhenRunning()
        {
            using (GameRun run = new GameRun().Start())
            {
                run.Run("player Ana 0 0 0 local", "wall 0 0 0.6 0.6");
                // With Ana out of reach in the pillar and the creature spawned 20 m off, the first
                // second logs the breathing clip at volume 0.55, pitch 1.00, while the live
                // source's pitch must be below 0.9.
                run.SpawnAt(20f, 0f);
                run.Game.Advance(1f);
                Assert.True(run.Saw("[SOM] NemesisEntity: breathing (3.0 s) volume 0.55 pitch 1.00 em loop"));
                Assert.True(Breathing(run).pitch < 0.9f);

                // Four seconds of hunting later the log shows volume 0.95, and the live source is
                // above pitch 1.1 and volume 0.8.
                run.Game.Advance(4f);
                Assert.True(run.Saw(") volume 0.95 pitch"));
                Assert.True(Breathing(run).pitch > 1.1f && Breathing(run).volume > 0.8f);

                // Moving Ana to (100, 100) puts her out of reach; within 6 s the logged volume
                // drops to 0.45.
                run.Run("move Ana 100 100");
                run.Game.Advance(6f);
                Assert.True(run.Saw(") volume 0.45 pitch"));
            }
        }

        [Fact]
        public void DarkHunt_StartsOnlyWithin22m_ButGoesOnTo26m()
        {
            using (GameRun run = new GameRun().Start())
            {
                // At 23 m the creature has left the origin half a second later, so it walks toward
                // her instead of stopping to stare.
                run.Run("player Ana 0 23 0 local");
                run.SpawnAt(0f, 0f);
                run.Game.Advance(0.5f);
                Assert.True(run.Creature.transform.position.magnitude > 1f, "a 23 m ainda nao caca: se aproxima");
            }
            using (GameRun run = new GameRun().Start())
            {
                // At 21 m it stands still for 1.5 s, the stare, and is running half a second after
                // that.
                run.Run("player Ana 0 21 0 local");
                run.SpawnAt(0f, 0f);
                run.Game.Advance(1.5f);
                Assert.Equal(0f, run.Creature.transform.position.magnitude, 2);
                run.Game.Advance(0.5f);
                Assert.True(Running(run));

                // Ana is placed 25 m ahead of the creature's x and the chase goes on; at 27 m it
                // ends within 0.2 s.
                run.Run($"move Ana {run.Creature.transform.position.x + 25f} 0");
                run.Game.Advance(0.5f);
                Assert.True(Running(run));
                run.Run($"move Ana {run.Creature.transform.position.x + 27f} 0");
                run.Game.Advance(0.2f);
                Assert.False(Running(run));
            }
        }

        [Fact]
        public void Grudge_TheHitterIsHuntedOverANearerPlayer()
        {
            using (GameRun run = new GameRun().Start())
            {
                // Bia stands 5 m from the spawn with a lit flashlight aimed away, and Ana starts
                // 35 m off; Ana is then moved 1 m from the creature, hits it and steps back to 15
                // m, and she must die while the nearer Bia lives.
                run.Run("player Bia 1 5 0", "flashlight Bia held on", "look Bia 5 -10", "player Ana 0 0 35 local");
                run.SpawnAt(0f, 0f);
                run.Game.Advance(0.5f);
                Vector3 at = run.Creature.transform.position;
                run.Run($"move Ana {at.x} {at.z + 1f}", "hit Ana", $"move Ana {at.x} {at.z + 15f}");
                Assert.True(run.WaitFor("[MORTE] Ana", 10f));
                Assert.False(GameRun.Player("Bia").isPlayerDead);
            }
        }

        [Fact]
        public void PocketedLitFlashlightCountsAsLight()
        {
            using (GameRun run = new GameRun().Start())
            {
                // A lit flashlight in the pocket, with the creature spawned at 8 m, must still
                // count as light: for 5 s no chase starts, Ana lives, and the creature ends more
                // than 10.5 m away.
                run.Run("player Ana 0 0 0 local", "flashlight Ana pocket on", "look Ana 0 -10");
                run.SpawnAt(8f, 0f);
                run.Game.Advance(5f);
                Assert.False(run.Saw("chase_start"));
                Assert.False(GameRun.Player("Ana").isPlayerDead);
                Assert.True(run.DistanceTo("Ana") > 10.5f);
            }
        }
    }
}
