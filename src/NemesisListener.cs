/*
 * Captures the local player's microphone through Dissonance and detects the start of speech by
 * peak amplitude, then records a fixed window. Clients send that window to the host over the
 * network. The host runs it through speech-to-text, gets an AI reply and plays a voiced answer
 * from the creature. Samples arrive off the main thread in ReceiveMicrophoneData, which fills a
 * lock-guarded buffer and queues a coroutine start that Update later runs on the main thread. The
 * local flags isRecordingPhrase, isThinking and cooldownTimer, plus NemesisBrain's shared busy
 * flag and global cooldown, gate every stage so only one phrase is handled at a time; remote audio
 * re-enters through ProcessRemoteClientVoice, and ForceNemesisSpeak triggers unprompted lines
 * under the same gates.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dissonance;
using Dissonance.Audio.Capture;
using UnityEngine;
using GameNetcodeStuff;
using NAudio.Wave;

namespace NemesisMod
{
    /// <summary>
    /// Implementing IMicrophoneSubscriber lets the Dissonance comms object push raw recorded float
    /// frames into ReceiveMicrophoneData once SubscribeToDissonance has registered this component.
    /// </summary>
    public class NemesisListener : MonoBehaviour, IMicrophoneSubscriber
    {
        /// <summary>
        /// Samples of the phrase being recorded, appended by the audio thread and drained by the
        /// coroutine; every access goes through bufferLock.
        /// </summary>
        private readonly List<float> audioBuffer = new List<float>();
        private readonly object bufferLock = new object();
        
        private bool isRecordingPhrase = false;
        private bool isThinking = false;
        /// <summary>
        /// Seconds left before new speech is accepted; Update counts it down, and it is set to 2,
        /// 3, 6 or 10 depending on how the previous attempt ended.
        /// </summary>
        private float cooldownTimer = 0f;
        /// <summary>
        /// Overwritten by every accepted frame, so downsampling and the WAV header use the rate of
        /// the most recent frame.
        /// </summary>
        private int currentSampleRate = 48000;

        /// <summary>
        /// Assigned in Awake, so the most recently awakened listener is the one other code reaches.
        /// </summary>
        public static NemesisListener Instance;

        // ⚡ Só ativa se a voz tiver volume real!
        private const float VoiceThreshold = 0.020f; 

        /// <summary>
        /// Unity coroutines must be started from the main thread, so the audio thread enqueues work
        /// here and Update drains it; the queue object itself is the lock.
        /// </summary>
        private readonly Queue<Action> mainThreadActions = new Queue<Action>();

        void Start()
        {
            StartCoroutine(SubscribeToDissonance());
        }

        /// <summary>
        /// Checks for a DissonanceComms object before the first wait, then once per second until
        /// one exists, and only then subscribes.
        /// </summary>
        IEnumerator SubscribeToDissonance()
        {
            DissonanceComms comms = null;
            while (comms == null)
            {
                comms = FindObjectOfType<DissonanceComms>();
                yield return new WaitForSeconds(1f);
            }
            comms.SubscribeToRecordedAudio(this);
            Plugin.Log.LogInfo("[NEMESIS OUVIDO] Conectado com sucesso ao sistema de voz do jogo (Dissonance)!");
        }

        /// <summary>
        /// Looks the comms object up again instead of keeping a reference; if none exists at
        /// destroy time, nothing is unsubscribed.
        /// </summary>
        void OnDestroy()
        {
            DissonanceComms comms = FindObjectOfType<DissonanceComms>();
            if (comms != null) comms.UnsubscribeFromRecordedAudio(this);
        }

        public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
        {
            // While a reply is in progress or the cooldown runs, frames are dropped entirely
            // rather than buffered.
            if (isThinking || cooldownTimer > 0f) return;

            currentSampleRate = format.SampleRate;

            // Calcula o volume do som que acabou de chegar aqui dentro da thread
            float currentVolume = 0f;
            // Uses the peak absolute sample of the frame, not an average: a frame whose largest
            // magnitude is 0.03 passes the 0.020 threshold even if the rest is near silence.
            for (int i = 0; i < buffer.Count; i++)
            {
                float absVal = Mathf.Abs(buffer.Array[buffer.Offset + i]);
                if (absVal > currentVolume) currentVolume = absVal;
            }

            // 1. Gatilho de ativação: Começou a falar de verdade?
            if (!isRecordingPhrase && currentVolume > VoiceThreshold)
            {
                // Set on the audio thread so later frames skip this branch; only the coroutine
                // clears it, after its wait or when it bails out early.
                isRecordingPhrase = true;
                lock (bufferLock) { audioBuffer.Clear(); } // Limpa buffer velho
                
                // Chama a rotina para esperar o jogador terminar de falar (4s no host, 3s no cliente)
                RunOnMainThread(() => StartCoroutine(RecordAndProcessRoutine()));
            }

            // 2. Se está em processo de gravação ativa, enche o buffer com os dados da rede
            if (isRecordingPhrase)
            {
                // Because the flag was just set above, the frame that crossed the threshold is
                // stored too, and so is every later frame until the coroutine's wait ends.
                lock (bufferLock)
                {
                    for (int i = 0; i < buffer.Count; i++)
                    {
                        audioBuffer.Add(buffer.Array[buffer.Offset + i]);
                    }
                }
            }
        }

        /// <summary>
        /// Clears buffered samples only; the recording flag, thinking flag and cooldown are left as
        /// they are.
        /// </summary>
        public void Reset()
        {
            lock (bufferLock) { audioBuffer.Clear(); }
        }

        private void RunOnMainThread(Action action)
        {
            lock (mainThreadActions)
            {
                mainThreadActions.Enqueue(action);
            }
        }

        void Update()
        {
            NemesisNetwork.RegisterHandlers();

            // Regride o relógio de espera se estiver dormindo ocioso
            if (cooldownTimer > 0f)
            {
                cooldownTimer -= Time.deltaTime;
            }

            // The actions run while the queue lock is held, so an enqueue from the audio thread
            // waits until the whole batch has finished.
            lock (mainThreadActions)
            {
                while (mainThreadActions.Count > 0)
                {
                    Action action = mainThreadActions.Dequeue();
                    action?.Invoke();
                }
            }
        }

        /// <summary>
        /// Rejections clear the recording flag: a missing or dead player does so silently, while a
        /// busy host or a remote client beyond 28 units of the mirrored creature also gets a 2 s
        /// cooldown. Otherwise it waits 4 s on the host or 3 s on a client while the audio thread
        /// keeps appending, then snapshots the buffer.
        /// </summary>
        IEnumerator RecordAndProcessRoutine()
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || localPlayer.isPlayerDead)
            {
                isRecordingPhrase = false;
                yield break;
            }

            // Trava Anti-Spam Global de Servidor: Se o Nemesis já está pensando ou falando no PC, o cliente desiste imediatamente
            if (NemesisNetwork.IsHost && (NemesisBrain.IsBusySpeaking || Time.time < NemesisBrain.GlobalSpeechCooldown))
            {
                isRecordingPhrase = false;
                cooldownTimer = 2.0f;
                yield break;
            }

            // Trava de alcance no cliente remoto: Só fala se estiver perto do Nemesis no jogo
            if (!NemesisNetwork.IsHost)
            {
                if (NemesisClientMirror.Instance == null || Vector3.Distance(localPlayer.transform.position, NemesisClientMirror.Instance.transform.position) > 28f)
                {
                    isRecordingPhrase = false;
                    cooldownTimer = 2.0f;
                    yield break;
                }
            }

            float recordDuration = NemesisNetwork.IsHost ? 4f : 3f;
            Plugin.Log.LogInfo($"[NEMESIS OUVIDO] Voz detectada! Escutando por {recordDuration} segundos...");
            yield return new WaitForSeconds(recordDuration);

            isRecordingPhrase = false;

            float[] recordedSamples;
            lock (bufferLock)
            {
                // Copying and clearing under one lock means frames arriving during this moment
                // land in an empty buffer instead of being lost or duplicated.
                recordedSamples = audioBuffer.ToArray();
                audioBuffer.Clear();
            }

            // An empty recording ends here without setting any cooldown.
            if (recordedSamples.Length == 0) yield break;

            // --- ⚡ CAMINHO CLIENTE REMOTO: Envia áudio compactado de 8-bit via rede ---
            if (!NemesisNetwork.IsHost)
            {
                // Step is the whole-number ratio down to 16 kHz. 48000 gives step 3 and targetRate
                // 16000, and 44100 gives step 2 and targetRate 22050. Rates below 32000 give step
                // 1, with no averaging. outLen drops trailing samples that do not fill a complete
                // group.
                int step = Mathf.Max(1, currentSampleRate / 16000);
                int targetRate = currentSampleRate / step;
                int outLen = recordedSamples.Length / step;
                byte[] compact8Bit = new byte[outLen];

                for (int i = 0; i < outLen; i++)
                {
                    float sum = 0f;
                    for (int j = 0; j < step; j++) sum += recordedSamples[i * step + j];
                    float avg = Mathf.Clamp(sum / step, -1f, 1f);
                    // The averaged sample is mapped onto unsigned 8-bit: -1 becomes 1, 0 becomes
                    // 128 and 1 becomes 255.
                    compact8Bit[i] = (byte)((avg * 127f) + 128f);
                }

                Plugin.Log.LogInfo($"[NEMESIS REDE] Enviando fala 16kHz ao Host ({compact8Bit.Length} bytes)...");
                NemesisNetwork.SendClientVoiceToHost(localPlayer.playerClientId, targetRate, compact8Bit);

                // Timeout preventivo de 10 segundos enquanto o Host responde
                cooldownTimer = 10.0f;
                yield break;
            }

            // --- 🖥️ CAMINHO SERVIDOR: Processa voz local ---
            if (NemesisBrain.IsBusySpeaking || Time.time < NemesisBrain.GlobalSpeechCooldown)
            {
                // The host checks again after the wait, because another phrase or forced speech
                // may have started while this one was recording.
                cooldownTimer = 3.0f;
                yield break;
            }

            // Both flags are raised before conversion, so remote phrases and forced speech are
            // refused for the whole transcription and reply.
            isThinking = true;
            NemesisBrain.IsBusySpeaking = true;

            // The host's own audio is sent at its original rate, with no downsampling.
            byte[] wavBytes = ConvertSamplesToWav(recordedSamples, currentSampleRate);

            yield return StartCoroutine(ProcessTranscribedVoiceRoutine(localPlayer, localPlayer.playerUsername, wavBytes, currentSampleRate));

            NemesisBrain.IsBusySpeaking = false;
            cooldownTimer = 6.0f; // Rede de segurança final de 6s após terminar de responder no PC
            isThinking = false;
        }

        // --- PROCESSAMENTO REMOTO DE VOZ (Executado exclusivamente pelo Host) ---
        public void ProcessRemoteClientVoice(PlayerControllerB speakerPlayer, string speakerUsername, byte[] wavBytes, int sampleRate)
        {
            // A remote phrase arriving while anything is busy is dropped, not queued, and
            // non-hosts ignore the call.
            if (!NemesisNetwork.IsHost || isThinking || NemesisBrain.IsBusySpeaking || Time.time < NemesisBrain.GlobalSpeechCooldown) return;
            StartCoroutine(RemoteVoiceWrapperRoutine(speakerPlayer, speakerUsername, wavBytes, sampleRate));
        }

        IEnumerator RemoteVoiceWrapperRoutine(PlayerControllerB speakerPlayer, string speakerUsername, byte[] wavBytes, int sampleRate)
        {
            // Blocks a second remote phrase, and the host's own, from starting while this one is
            // transcribed and answered.
            isThinking = true;
            NemesisBrain.IsBusySpeaking = true;
            yield return StartCoroutine(ProcessTranscribedVoiceRoutine(speakerPlayer, speakerUsername, wavBytes, sampleRate));
            NemesisBrain.IsBusySpeaking = false;
            cooldownTimer = 6.0f; // Garante o respiro de 6s do Host após finalizar a conversa
            isThinking = false;
        }

        /// <summary>
        /// A blank or failed transcription ends with no effect. A speaker within 28 units of the
        /// active creature gets an AI reply voiced in the world. Otherwise, including when the
        /// speaker or the creature is null, the line is only written to session memory.
        /// </summary>
        IEnumerator ProcessTranscribedVoiceRoutine(PlayerControllerB speakerPlayer, string speakerUsername, byte[] wavBytes, int sampleRate)
        {
            string spokenText = null;
            // Coroutines cannot return values, so the text comes back through this callback and
            // stays null when transcription yields nothing.
            yield return StartCoroutine(TranscribeAudioUnityCoroutine(wavBytes, sampleRate, (result) => { spokenText = result; }));

            if (!string.IsNullOrWhiteSpace(spokenText))
            {
                string realPlayerName = Plugin.GetRealName(speakerUsername);
                Plugin.Log.LogInfo($"[NEMESIS OUVIDO] {realPlayerName} disse: \"{spokenText}\"");

                // --- ⚡ VERIFICA SE O NEMESIS ESTÁ PERTO DE QUEM FALOU ---
                bool isNemesisNear = false;
                if (NemesisCreature.ActiveInstance != null && speakerPlayer != null)
                {
                    float dist = Vector3.Distance(speakerPlayer.transform.position, NemesisCreature.ActiveInstance.transform.position);
                    if (dist <= 28f)
                    {
                        isNemesisNear = true;
                    }
                }

                if (isNemesisNear)
                {
                    // Processa normalmente: Manda para o Gemini
                    Task<string> aiTask = NemesisBrain.AskGeminiAsync(realPlayerName, spokenText);
                    while (!aiTask.IsCompleted) yield return null;

                    // Result is read only after the polling loop has seen the task complete, so it
                    // does not block the main thread.
                    string replyText = aiTask.Result;
                    if (!string.IsNullOrEmpty(replyText))
                    {
                        yield return StartCoroutine(NemesisBrain.GenerateSinisterVoiceCoroutine(replyText, (audioClip) =>
                        {
                            PlaySinisterAudioInWorld(audioClip);
                        }));
                    }
                }
                else
                {
                    // MODO DISTANTE: Anota em silêncio na memória de sessão e ignora Gemini/TTS
                    NemesisMemory.AddSessionEvent($"{realPlayerName} disse (longe): \"{spokenText}\"");
                    Plugin.Log.LogInfo($"[NEMESIS MEMORIA] Fala de {realPlayerName} anotada em silencio (Nemesis fora de alcance).");
                }
            }
        }

        /// <summary>
        /// The WAV is posted to the Azure speech-to-text REST endpoint of the configured region.
        /// The blocking HttpWebRequest runs on a thread-pool task that is polled once per frame.
        /// onComplete is invoked once on every path: with the recognized text, or with null for a
        /// missing key, a failed request or a reply without DisplayText.
        /// </summary>
        IEnumerator TranscribeAudioUnityCoroutine(byte[] wavData, int sampleRate, Action<string> onComplete)
        {
            string azureKey = Plugin.AzureSpeechKey.Value?.Trim();
            // The region becomes part of the host name, so it is lower-cased with spaces removed;
            // "West US" becomes "westus".
            string azureRegion = Plugin.AzureSpeechRegion.Value?.Trim().ToLower().Replace(" ", "");

            // With a blank key, or one equal to this fixed string, no request is made and the
            // callback receives null.
            if (string.IsNullOrWhiteSpace(azureKey) || azureKey == "COLE_SUA_CHAVE_AZURE_AQUI")
            {
                onComplete?.Invoke(null);
                yield break;
            }

            UriBuilder uriBuilder = new UriBuilder();
            uriBuilder.Scheme = "https";
            uriBuilder.Host = $"{azureRegion}.stt.speech.microsoft.com";
            uriBuilder.Path = "speech/recognition/conversation/cognitiveservices/v1";
            // The recognition language is always Brazilian Portuguese, whatever the speaker uses.
            uriBuilder.Query = "language=pt-BR";
            string url = uriBuilder.Uri.ToString();

            Plugin.Log.LogInfo($"[NEMESIS DEBUG] Conectando em: {url}");

            Task<string> requestTask = Task.Run(() =>
            {
                try
                {
                    // This assignment is process-wide and affects every later request made through
                    // ServicePointManager, not only this one.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Headers.Add("Ocp-Apim-Subscription-Key", azureKey);
                    // The sample rate in the content type matches the one written into the WAV
                    // header by ConvertSamplesToWav, so the service can read the PCM data.
                    request.ContentType = $"audio/wav; codecs=audio/pcm; samplerate={sampleRate}";
                    request.ContentLength = wavData.Length;
                    
                    using (Stream reqStream = request.GetRequestStream())
                    {
                        reqStream.Write(wavData, 0, wavData.Length);
                    }

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
                catch (WebException ex)
                {
                    // HTTP error statuses surface as a WebException carrying a Response, whose
                    // body is logged; connection-level failures have no Response. Both cases
                    // return null.
                    if (ex.Response != null)
                    {
                        using (var errorReader = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            string errorBody = errorReader.ReadToEnd();
                            Plugin.Log.LogError($"[NEMESIS STT] Resposta de erro do Azure: {errorBody}");
                        }
                    }
                    else
                    {
                        Plugin.Log.LogError($"[NEMESIS STT] Falha de rede Windows: {ex.Message}");
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[NEMESIS STT] Erro geral: {ex.Message}");
                    return null;
                }
            });

            while (!requestTask.IsCompleted) yield return null;

            string json = requestTask.Result;
            if (!string.IsNullOrEmpty(json))
            {
                var match = System.Text.RegularExpressions.Regex.Match(json, "\"DisplayText\":\\s*\"(?<text>.*?)\"");
                if (match.Success)
                {
                    string text = System.Text.RegularExpressions.Regex.Unescape(match.Groups["text"].Value).Trim();
                    onComplete?.Invoke(text);
                    yield break;
                }
                else
                {
                    Plugin.Log.LogInfo($"[NEMESIS STT] Azure retornou sem fala: {json}");
                }
            }

            onComplete?.Invoke(null);
        }

        /// <summary>
        /// Plays the clip as a fully 3D sound from the active creature. Filters are created only
        /// when missing, so later calls reuse them with whatever settings they hold, while the
        /// source's blend, pitch and volume are reapplied on every call.
        /// </summary>
        private void PlaySinisterAudioInWorld(AudioClip clip)
        {
            if (clip == null || NemesisCreature.ActiveInstance == null) return;
            
            GameObject nemObj = NemesisCreature.ActiveInstance.gameObject;
            AudioSource src = nemObj.GetComponent<AudioSource>();
            if (src == null) src = nemObj.AddComponent<AudioSource>();

            AudioReverbFilter reverb = nemObj.GetComponent<AudioReverbFilter>();
            if (reverb == null)
            {
                reverb = nemObj.AddComponent<AudioReverbFilter>();
                reverb.reverbPreset = AudioReverbPreset.Mountains; 
            }

            AudioDistortionFilter dist = nemObj.GetComponent<AudioDistortionFilter>();
            if (dist == null)
            {
                dist = nemObj.AddComponent<AudioDistortionFilter>();
                dist.distortionLevel = 0.35f; 
            }

            AudioEchoFilter echo = nemObj.GetComponent<AudioEchoFilter>();
            if (echo == null)
            {
                echo = nemObj.AddComponent<AudioEchoFilter>();
                echo.delay = 140f; 
                echo.decayRatio = 0.35f;
                echo.wetMix = 0.45f;
            }

            src.spatialBlend = 1.0f; 
            // A pitch below 1 both lowers the voice and slows playback, which is why the destroy
            // delay divides by it.
            src.pitch = 0.92f;       
            src.volume = 1.0f;
            
            src.PlayOneShot(clip);
            // Freed once played; the slower pitch lengthens the playing time.
            UnityEngine.Object.Destroy(clip, clip.length / src.pitch);
            Plugin.Log.LogInfo("[NEMESIS VOZ] O Nemesis falou nas sombras!");
        }

        /// <summary>
        /// Scans every EnemyAI in the scene on each call and returns the living one strictly closer
        /// than maxRadius, or null. Starting minDistance at the radius excludes an enemy exactly at
        /// that distance.
        /// </summary>
        private EnemyAI FindNearestEnemy(Vector3 position, float maxRadius)
        {
            EnemyAI[] enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
            EnemyAI nearest = null;
            float minDistance = maxRadius;

            foreach (EnemyAI enemy in enemies)
            {
                if (enemy == null || enemy.isEnemyDead) continue;
                float dist = Vector3.Distance(position, enemy.transform.position);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    nearest = enemy;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Writes a 44-byte header followed by 16-bit mono PCM. The RIFF size is 36 plus the data
        /// bytes: 4 s at 48000 Hz is 192000 samples, giving 384000 data bytes and a RIFF size of
        /// 384036.
        /// </summary>
        internal byte[] ConvertSamplesToWav(float[] samples, int sampleRate)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                int byteRate = sampleRate * 2;
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + (samples.Length * 2));
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                // The fmt chunk declares a 16-byte body, format 1 (PCM) and one channel; block
                // align 2 and byteRate = sampleRate * 2 follow from mono 16-bit.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(byteRate);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                foreach (float s in samples)
                {
                    // Samples are clamped to [-1, 1] and scaled by 32767, and the cast truncates
                    // toward zero, so 0.5 becomes 16383.
                    short converted = (short)(Mathf.Clamp(s, -1f, 1f) * 32767);
                    writer.Write(converted);
                }
                return stream.ToArray();
            }
        }

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Runs only on the host, only when a creature exists and only when no reply or global
        /// cooldown is active; otherwise the request is simply dropped.
        /// </summary>
        public void ForceNemesisSpeak(string situationContext)
        {
            // Só roda físico se eu for o Host e se não estiver falando de verdade ou em cooldown global
            if (!NemesisNetwork.IsHost || isThinking || NemesisBrain.IsBusySpeaking || Time.time < NemesisBrain.GlobalSpeechCooldown || NemesisCreature.ActiveInstance == null) return;

            StartCoroutine(SpontaneousSpeakRoutine(situationContext));
        }

        private IEnumerator SpontaneousSpeakRoutine(string situationContext)
        {
            isThinking = true;
            NemesisBrain.IsBusySpeaking = true;
            // Pushing the shared cooldown 15 s ahead also blocks host and remote phrases for that
            // span, even after this routine has finished.
            NemesisBrain.GlobalSpeechCooldown = Time.time + 15f; // Trava rígida de 15s para não metralhar falas

            // 1. Pede a reflexão espontânea para o Gemini
            Task<string> aiTask = NemesisBrain.TriggerSpontaneousSpeechAsync(situationContext);
            while (!aiTask.IsCompleted) yield return null;

            string replyText = aiTask.Result;
            if (!string.IsNullOrEmpty(replyText))
            {
                // 2. Gera a voz TTS e toca no mundo
                yield return StartCoroutine(NemesisBrain.GenerateSinisterVoiceCoroutine(replyText, (audioClip) =>
                {
                    PlaySinisterAudioInWorld(audioClip);
                }));
            }

            NemesisBrain.IsBusySpeaking = false;
            // The flags are lowered only after the voice coroutine returns, so no other speech can
            // start while the reply is being generated.
            cooldownTimer = 6.0f; // Pequeno respiro extra após terminar de falar
            isThinking = false;
        }
    }
}
