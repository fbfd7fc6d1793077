/*
 * Tests for the creature's voice features, all driven through one GameRun harness. Text commands
 * place players and walls and spawn the creature, and the tests then check the run's log with
 * WaitFor, Saw and Count. Game.RealTime is switched off so Advance can skip simulated seconds at
 * once, and back on so replies from the speech and model services can arrive in real time. Each
 * test starts its own run, and only J17 reuses a root directory so that a second run sees the
 * first run's memory file.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>J10, J11, J13, J17 and J18: what the creature hears and says, and what it remembers.</summary>
    public class VoiceTests
    {
        /// <summary>Lets the creature arrive and finish its arrival speech, then runs past the 15 s shared cool-down.</summary>
        internal static void ArriveAndGoQuiet(GameRun run, float x, float z)
        {
            run.Game.RealTime = true;
            run.SpawnAt(x, z);
            Assert.True(run.WaitFor("[NEMESIS VOZ] O Nemesis falou nas sombras!", 20f));
            // With real time off, Advance moves the clock all 16 s at once. That is one second
            // more than the cool-down, so the caller's next speech is not held back.
            run.Game.RealTime = false;
            run.Game.Advance(16f);
            // Callers go straight on to WaitFor, which needs real pace for the service replies to
            // arrive.
            run.Game.RealTime = true;
        }

        [Fact]
        public void J11_NearTheCreatureTheHostsWordsAreAnsweredAloudAndSentToClients()
        {
            using (GameRun run = new GameRun().WithKeys().Start())
            {
                run.Run("player Ana 0 0 0 local", "wall 0 0 0.6 0.6");
                // The creature spawns 15 units along x from the player line at the origin, which
                // this test expects to count as near.
                ArriveAndGoQuiet(run, 15f, 0f);
                // The transcript below reports 1,5 seconds in one stretch, which matches the 1.5
                // passed to Wav.
                run.Run($"say {run.Wav("ola.wav", 1.5f, 2f)}");
                // The last argument waits for a second occurrence, because the arrival speech
                // already logged the first one.
                Assert.True(run.WaitFor("[NEMESIS VOZ] O Nemesis falou nas sombras!", 20f, 2));
                Assert.True(run.Saw("[NEMESIS OUVIDO] Ana disse: \"Eu falei por 1,5 segundos em 1 trecho.\""));
                Assert.True(run.Saw("Resposta gerada (gemini-3.5-flash-lite): Ana, eu ouvi voce dizer 'Eu falei por 1,5 segundos"));
                // Two sends and two plays are expected: one for the arrival speech and one for the
                // reply.
                Assert.Equal(2, run.Count("[NEMESIS REDE] Voz enviada aos clientes"));
                Assert.Equal(2, run.Count("[SOM] NemesisEntity: nemesis_voice"));
                Assert.True(run.Saw("volume 1.00 pitch 0.92 [reverb Mountains, distorcao 0.35, eco 140 ms]"));
            }
        }

        [Fact]
        public void J11_FarFromTheCreatureTheHostsWordsAreOnlyNoted()
        {
            using (GameRun run = new GameRun().WithKeys().Start())
            {
                run.Run("player Ana 0 100 100 local");
                ArriveAndGoQuiet(run, 0f, 0f);
                // Only the player line differs from the near test, so the shorter 1 s recording
                // should be noted rather than answered.
                run.Run($"say {run.Wav("ola.wav", 1f, 2f)}");
                Assert.True(run.WaitFor("[NEMESIS MEMORIA] Fala de Ana anotada em silencio", 15f));
                // The extra argument dumps the whole log if the far transcript is missing.
                Assert.True(run.Saw("Ana disse (longe): \"Eu falei por 1,0 segundos em 1 trecho.\""), string.Join("\n", run.Lines));
                Assert.False(run.Saw("Resposta gerada"));
                // A count of one means only the arrival speech was spoken.
                Assert.Equal(1, run.Count("[NEMESIS VOZ] O Nemesis falou"));
            }
        }

        [Fact]
        public void J10_AWhisperAfter35sNearATargetThenEvery40To60s()
        {
            const string whisper = "Fala espontanea (gemini-3.5-flash-lite): Eu sei: Voce esta espreitando Ana";
            using (GameRun run = new GameRun().WithKeys().Start(realTime: true))
            {
                run.Run("player Ana 0 0 0 local", "wall 0 0 0.6 0.6");
                run.SpawnAt(10f, 0f);
                // The spawn time is captured so the 35 s whisper mark can be measured from it.
                float spawned = Time.time;
                Assert.True(run.WaitFor("[NEMESIS VOZ] O Nemesis falou nas sombras!", 20f));
                // Frames run fast up to each mark, then at real pace long enough for a reply to any call made before it.
                RunFastTo(run, spawned + 34f);
                // At spawn plus about 34.8 s, no whisper may have happened yet.
                Assert.Equal(0, run.Count(whisper));
                Assert.True(run.WaitFor(whisper, 10f));
                float first = Time.time;
                Assert.True(run.WaitFor("[NEMESIS VOZ] O Nemesis falou nas sombras!", 20f, 2));

                // RunFastTo adds 0.8 real seconds, so the clock ends near first plus 38.8. That is
                // still under the 40 s minimum gap, so the count must stay at one.
                RunFastTo(run, first + 38f);
                Assert.Equal(1, run.Count(whisper));
                // This lands near first plus 61.8, past the 60 s maximum gap, so a second whisper
                // must already exist or arrive within the 10 s wait.
                RunFastTo(run, first + 61f);
                Assert.True(run.WaitFor(whisper, 10f, 2));
            }
        }

        private static void RunFastTo(GameRun run, float time)
        {
            run.Game.RealTime = false;
            // The delta is measured from the current Time.time, so the target is an absolute game
            // time.
            run.Game.Advance(time - Time.time);
            run.Game.RealTime = true;
            // This real-paced slice lets a service call made just before the mark log its reply.
            run.Game.Advance(0.8f);
        }

        [Fact]
        public void J13_ForcedSpeechesShareA15sCoolDown()
        {
            using (GameRun run = new GameRun().WithKeys().Start())
            {
                run.Run("player Ana 0 0 0 local", "wall 0 0 0.6 0.6");
                run.Game.RealTime = true;
                run.SpawnAt(6f, 0f);
                Assert.True(run.WaitFor("Fala espontanea (gemini-3.5-flash-lite): Eu sei: Acabou de dar 3 e 33 da tarde", 10f));
                run.Game.RealTime = false;
                // This hit comes about 4 s after the first spontaneous speech, inside the 15 s
                // cool-down, so it must stay silent.
                run.Game.Advance(4f);
                run.Run("hit Ana");
                run.Game.RealTime = true;
                run.Game.Advance(2f);
                Assert.Equal(1, run.Count("Fala espontanea"));

                run.Game.RealTime = false;
                // 4 + 2 + 10 gives about 16 s since the first speech, so the second hit falls
                // outside the cool-down and is voiced.
                run.Game.Advance(10f);
                run.Run("hit Ana");
                run.Game.RealTime = true;
                Assert.True(run.WaitFor("Fala espontanea (gemini-3.5-flash-lite): Eu sei: Ana acabou de te bater com uma pa!", 10f));
                Assert.True(run.WaitFor("[NEMESIS VOZ] O Nemesis falou nas sombras!", 20f, 2));
            }
        }

        [Fact]
        public void J17_LeavingWithThreeEventsSavesASummaryThatTheNextStartRemembers()
        {
            string root;
            using (GameRun run = new GameRun().WithKeys().Start())
            {
                root = run.Root;
                // Bia's death belongs to her own machine, so the host's creature attacks her again and again.
                run.Run("player Ana 0 100 100 local", "player Bia 1 0 0");
                run.SpawnAt(6f, 0f);
                run.Game.RealTime = true;
                // Waits for the third kill line, which gives the three events the summary needs.
                Assert.True(run.WaitFor("atacou e matou Bia", 20f, 3));
                run.Run("leave");
                Assert.True(run.WaitFor("[NEMESIS MEMORIA] Nova lembranca gravada para sempre", 10f));
                string[] memory = File.ReadAllLines(run.MemoryFile);
                // The new summary is the second line, and the regex checks its date, event count
                // and last event.
                Assert.Equal(2, memory.Length);
                Assert.Matches(@"^\(\d\d/\d\d/\d{4}\) Lembro de \d+ eventos, o ultimo foi: Nemesis atacou e matou Bia", memory[1]);
            }
            // Passing the same root keeps the memory file that the first run wrote.
            using (GameRun next = new GameRun(root).WithKeys().Start())
            {
                Assert.True(next.Saw("2 memorias antigas carregadas"));
                // Landing and leaving with nothing in between must not record a new memory.
                next.Run("player Ana 0 100 100 local", "land", "leave");
                next.Game.RealTime = true;
                next.Game.Advance(2f);
                Assert.False(next.Saw("Nova lembranca"));
                next.Run("land");
                next.SpawnAt(5f, 5f);
                // After a fresh landing, the creature's speech should quote a remembered summary.
                Assert.True(next.WaitFor("e eu lembro: (", 10f));
                Assert.True(next.Saw("Lembro de"));
            }
        }

        [Fact]
        public void J18_NoKeyOrARefusedKeyIsLoggedAndSurvived()
        {
            // The placeholder key text is treated as not configured, so no voice is ever sent.
            using (GameRun run = new GameRun().WithKeys(azure: "COLE_SUA_CHAVE_AZURE_AQUI").Start(realTime: true))
            {
                run.Run("player Ana 0 100 100 local");
                run.SpawnAt(0f, 0f);
                Assert.True(run.WaitFor("[NEMESIS VOZ] Chave do Azure nao configurada no arquivo .cfg!", 10f));
                Assert.False(run.Saw("Voz enviada"));
            }
            // A refused model key makes both models fail with code 400, so no spontaneous speech
            // follows.
            using (GameRun run = new GameRun().WithKeys(gemini: "chave-errada").Start(realTime: true))
            {
                run.Run("player Ana 0 100 100 local");
                run.SpawnAt(0f, 0f);
                Assert.True(run.WaitFor("[NEMESIS IA] Modelo gemini-3.8-flash indisponivel: {\"error\":{\"code\":400", 10f));
                Assert.True(run.Saw("[NEMESIS IA] Modelo gemini-3.5-flash-lite indisponivel"));
                Assert.False(run.Saw("Fala espontanea"));
            }
            using (GameRun run = new GameRun().WithKeys(azure: "chave-errada").Start(realTime: true))
            {
                run.Run("player Ana 0 100 100 local");
                run.SpawnAt(0f, 0f);
                Assert.True(run.WaitFor("[NEMESIS VOZ] Erro Azure TTS:", 10f));
                // One more second gives any late playback a chance to appear before the check that
                // no speech was played.
                run.Game.Advance(1f);
                Assert.False(run.Saw("O Nemesis falou"));
            }
        }

        [Fact]
        public void J18_AWithheldFirstModelLeavesTheSecondToAnswer()
        {
            // Withholding the first model gives a 404 for it, and the second model supplies the
            // spontaneous speech.
            using (GameRun run = new GameRun().WithKeys().Start(realTime: true, withheldModel: "gemini-3.5-flash-lite"))
            {
                run.Run("player Ana 0 100 100 local");
                run.SpawnAt(0f, 0f);
                Assert.True(run.WaitFor("Fala espontanea (gemini-3.8-flash)", 10f));
                Assert.True(run.Saw("[NEMESIS IA] Modelo gemini-3.5-flash-lite indisponivel: {\"error\":{\"code\":404"));
            }
        }

        [Fact]
        public void J18_ASilentRecordingGetsNoReply()
        {
            using (GameRun run = new GameRun().WithKeys().Start())
            {
                run.Run("player Ana 0 0 0 local", "wall 0 0 0.6 0.6");
                ArriveAndGoQuiet(run, 15f, 0f);
                // The 0 passed as speech length yields a recording with no speech, so recognition
                // ends in InitialSilenceTimeout.
                run.Run($"say {run.Wav("clique.wav", 0f, 2f, 0.5f)}");
                Assert.True(run.WaitFor("[NEMESIS STT] Azure retornou sem fala: {\"RecognitionStatus\":\"InitialSilenceTimeout\"", 15f));
                run.Game.Advance(1f);
                // No "disse" line means the silent recording was neither answered nor noted.
                Assert.False(run.Saw("disse"));
            }
        }
    }
}
