/*
 * Turns player speech or game situations into short spoken replies. A prompt is built from a fixed
 * persona text plus NemesisMemory's context and sent to the Gemini generateContent endpoint, and
 * the reply text is pulled out of the JSON by hand. GenerateSinisterVoiceCoroutine turns a reply
 * into WAV audio through Azure text-to-speech, hands the bytes to NemesisNetwork and loads them as
 * an AudioClip. The blocking HttpWebRequest calls run inside Task.Run, so awaiting callers and the
 * polling coroutine leave the game loop running. Each request path logs and returns null on
 * failure instead of throwing.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;
using Dissonance.Audio.Capture;
using Unity.Netcode;

namespace NemesisMod
{
    public class NemesisBrain
    {
        #region Speech State
        public static bool IsBusySpeaking = false;
        public static float GlobalSpeechCooldown = 0f;
        #endregion

        #region Integração Gemini (LLM) com System Prompt rigoroso
        // System Prompt fixo e travado no backend (C#)
        private const string SystemPrompt = "Voce e o NEMESIS, uma entidade biomecanica antiga e cruel que caca humanos nas luas de Lethal Company. Voce tem memoria perfeita de encontros passados e guarda rancor. REGRAS OBRIGATORIAS: 1. Responda SEMPRE em portugues do Brasil. 2. Use no maximo 1 ou 2 frases curtas e impactantes (ate 20 palavras). 3. Use o nome dos jogadores e cite eventos passados ou recentes para provocar medo e paranoia. 4. Nunca use emojis, asteriscos ou acoes entre parenteses, apenas o texto exato que sera falado.";

        /// <summary>
        /// Returns the reply text, or null when no key is set or when neither model yields text.
        /// The reply is added to session memory only when one is obtained.
        /// </summary>
        public static async Task<string> AskGeminiAsync(string playerName, string playerSpokenText)
        {
            string apiKey = Plugin.GeminiApiKey.Value?.Trim();
            // A blank value, or one equal to this literal string, counts as no key, and no request
            // is sent.
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey == "COLE_SUA_CHAVE_GEMINI_AQUI")
            {
                Plugin.Log.LogWarning("[NEMESIS IA] Chave do Gemini nao configurada no arquivo .cfg!");
                return null;
            }

            // Adiciona a fala do jogador na memória da sessão AGORA
            NemesisMemory.AddSessionEvent(playerName + " disse no microfone: \"" + playerSpokenText + "\"");
            // The context is built after the player's line was stored, so it already contains that
            // line; the prompt below repeats it as the current event.
            string memoryContext = NemesisMemory.BuildContextForAI();

            // Layout: persona, blank line, memory context, blank line, then the current line, e.g.
            // for player P1 saying oi it ends with: O jogador P1 acabou de dizer: "oi". Responda
            // como o Nemesis:
            string fullPrompt = SystemPrompt + "\n\n" + memoryContext + "\n\nAGORA: O jogador " + playerName + " acabou de dizer: \"" + playerSpokenText + "\". Responda como o Nemesis:";
            
            // The prompt is pasted between quotes of a hand-built JSON string, so a quote in the
            // player's speech would otherwise end that string early.
            string escapedPrompt = EscapeJson(fullPrompt);
            string jsonBody = "{\"contents\":[{\"parts\":[{\"text\":\"" + escapedPrompt + "\"}]}]}";

            // Tenta os dois modelos em ordem: 3.5 Flash Lite e depois 3.8 Flash
            List<string> modelsToTry = new List<string>() { "gemini-3.5-flash-lite", "gemini-3.8-flash" };

            // The first model whose response yields non-empty text wins. A failed request or a
            // body without a text field moves on to the next model.
            foreach (string model in modelsToTry)
            {
                string responseString = await SendGeminiRequestWindowsAsync(model, apiKey, jsonBody);
                if (!string.IsNullOrEmpty(responseString))
                {
                    string aiReply = ExtractTextFromGeminiJson(responseString);
                    if (!string.IsNullOrEmpty(aiReply))
                    {
                        NemesisMemory.AddSessionEvent("Nemesis respondeu: \"" + aiReply + "\"");
                        Plugin.Log.LogInfo("[NEMESIS IA] Resposta gerada (" + model + "): " + aiReply);
                        return aiReply;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same flow as AskGeminiAsync, but driven by a description of the situation. The situation
        /// itself is not stored in memory, only the reply, and a missing key returns null without a
        /// warning.
        /// </summary>
        public static async Task<string> TriggerSpontaneousSpeechAsync(string situationContext)
        {
            string apiKey = Plugin.GeminiApiKey.Value?.Trim();
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey == "COLE_SUA_CHAVE_GEMINI_AQUI") return null;

            string memoryContext = NemesisMemory.BuildContextForAI();
            string fullPrompt = SystemPrompt + "\n\n" + memoryContext + "\n\nSITUACAO ATUAL: " + situationContext + ". Fale uma frase curta e assustadora agora:";
            
            string escapedPrompt = EscapeJson(fullPrompt);
            string jsonBody = "{\"contents\":[{\"parts\":[{\"text\":\"" + escapedPrompt + "\"}]}]}";

            List<string> modelsToTry = new List<string>() { "gemini-3.5-flash-lite", "gemini-3.8-flash" };

            foreach (string model in modelsToTry)
            {
                string responseString = await SendGeminiRequestWindowsAsync(model, apiKey, jsonBody);
                if (!string.IsNullOrEmpty(responseString))
                {
                    string aiReply = ExtractTextFromGeminiJson(responseString);
                    if (!string.IsNullOrEmpty(aiReply))
                    {
                        NemesisMemory.AddSessionEvent("Nemesis provocou espontaneamente: \"" + aiReply + "\"");
                        Plugin.Log.LogInfo("[NEMESIS IA] Fala espontanea (" + model + "): " + aiReply);
                        return aiReply;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the blocking request on a thread-pool thread so callers can await it. The result is
        /// the raw response body, or null after logging when the connection fails or the server
        /// answers with an error status; the null is what lets callers fall through to the next
        /// model.
        /// </summary>
        private static Task<string> SendGeminiRequestWindowsAsync(string modelName, string apiKey, string jsonBody)
        {
            return Task.Run(() =>
            {
                try
                {
                    // This sets a process-wide value, so every later ServicePointManager-based
                    // connection in the process uses TLS 1.2 too.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // URL: generativelanguage.googleapis.com
                    string hostName = string.Join(".", new string[] { "generativelanguage", "googleapis", "com" });
                    var uriBuilder = new UriBuilder("https", hostName);
                    uriBuilder.Path = "v1beta/models/" + modelName + ":generateContent";
                    uriBuilder.Query = "key=" + apiKey;

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
                    request.Method = "POST";
                    request.ContentType = "application/json; charset=utf-8";
                    // 30000 ms, so a stalled model can cost up to 30 s before the next one is
                    // tried.
                    request.Timeout = 30000;

                    byte[] byteArray = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentLength = byteArray.Length;

                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(byteArray, 0, byteArray.Length);
                    }

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (WebException webEx)
                {
                    // An HTTP error status arrives as a WebException that carries the response,
                    // and its body holds the server's message. Without a response, the failure
                    // happened at the connection level.
                    if (webEx.Response != null)
                    {
                        using (StreamReader errReader = new StreamReader(webEx.Response.GetResponseStream()))
                        {
                            Plugin.Log.LogWarning("[NEMESIS IA] Modelo " + modelName + " indisponivel: " + errReader.ReadToEnd());
                        }
                    }
                    else
                    {
                        Plugin.Log.LogError("[NEMESIS IA] Erro de rede Windows (" + modelName + "): " + webEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[NEMESIS IA] Falha geral (" + modelName + "): " + ex.Message);
                }
                return null;
            });
        }
        #endregion

        #region Síntese de Voz + Propagação de Rede
        /// <summary>
        /// Must be started as a Unity coroutine. It calls onAudioReady with the clip only on full
        /// success. With no key, an empty download or a failed load, it ends without calling it.
        /// </summary>
        public static IEnumerator GenerateSinisterVoiceCoroutine(string textToSpeak, Action<AudioClip> onAudioReady)
        {
            string azureKey = Plugin.AzureSpeechKey.Value?.Trim();
            // The region becomes the first label of the host name. For example, " Brazil South "
            // is trimmed, lowercased and stripped of spaces to give
            // brazilsouth.tts.speech.microsoft.com.
            string azureRegion = Plugin.AzureSpeechRegion.Value?.Trim().ToLower().Replace(" ", "");

            if (string.IsNullOrWhiteSpace(azureKey) || azureKey == "COLE_SUA_CHAVE_AZURE_AQUI")
            {
                Plugin.Log.LogWarning("[NEMESIS VOZ] Chave do Azure nao configurada no arquivo .cfg!");
                yield break;
            }

            // The fixed file name in BepInEx's cache folder means each call overwrites the
            // previous voice file.
            string tempAudioPath = Path.Combine(Paths.CachePath, "nemesis_voice.wav");
            // SecurityElement.Escape turns characters such as < and & into XML entities, so the
            // spoken text cannot break the SSML markup. The prosody lowers pitch by 38% and slows
            // speech by 20%.
            string ssml = @"
                <speak version='1.0' xml:lang='pt-BR'>
                    <voice xml:lang='pt-BR' xml:gender='Male' name='pt-BR-AntonioNeural'>
                        <prosody pitch='-38%' rate='-20%'>
                            " + System.Security.SecurityElement.Escape(textToSpeak) + @"
                        </prosody>
                    </voice>
                </speak>";

            Task<byte[]> downloadTask = DownloadAzureAudioWindowsAsync(azureRegion, azureKey, ssml);
            // Polls once per frame instead of blocking on Result. Reading Result afterwards cannot
            // throw here, because DownloadAzureAudioWindowsAsync catches its own exceptions and
            // returns null.
            while (!downloadTask.IsCompleted)
            {
                yield return null;
            }

            byte[] wavBytes = downloadTask.Result;
            if (wavBytes == null || wavBytes.Length == 0)
            {
                yield break;
            }

            File.WriteAllBytes(tempAudioPath, wavBytes);

            // HOST propaga o WAV para TODOS
            NemesisNetwork.BroadcastVoiceWav(wavBytes);

            // The broadcast has already happened, so other players receive the audio even if this
            // local load fails.
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + tempAudioPath, AudioType.WAV))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    onAudioReady?.Invoke(clip);
                }
                else
                {
                    Plugin.Log.LogError("[NEMESIS VOZ] Erro ao carregar AudioClip: " + www.error);
                }
            }
        }

        /// <summary>
        /// Posts the SSML to the regional Azure text-to-speech endpoint and returns the whole
        /// response body, or null after logging on any error. The riff format yields a WAV file
        /// with a header (8 kHz, 16-bit, mono), which matches the AudioType.WAV load in the
        /// coroutine.
        /// </summary>
        private static Task<byte[]> DownloadAzureAudioWindowsAsync(string region, string key, string ssml)
        {
            return Task.Run(() =>
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // URL: region.tts.speech.microsoft.com
                    string hostName = string.Join(".", new string[] { region, "tts", "speech", "microsoft", "com" });
                    var uriBuilder = new UriBuilder("https", hostName);
                    uriBuilder.Path = "cognitiveservices/v1";

                    HttpWebRequest reqAzure = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
                    reqAzure.Method = "POST";
                    reqAzure.Headers.Add("Ocp-Apim-Subscription-Key", key);
                    reqAzure.Headers.Add("X-Microsoft-OutputFormat", "riff-8khz-16bit-mono-pcm");
                    reqAzure.UserAgent = "NemesisModLethalCompany";
                    reqAzure.ContentType = "application/ssml+xml";

                    byte[] ssmlBytes = Encoding.UTF8.GetBytes(ssml);
                    reqAzure.ContentLength = ssmlBytes.Length;

                    using (Stream reqStream = reqAzure.GetRequestStream())
                    {
                        reqStream.Write(ssmlBytes, 0, ssmlBytes.Length);
                    }

                    using (HttpWebResponse azureResponse = (HttpWebResponse)reqAzure.GetResponse())
                    using (MemoryStream wavMem = new MemoryStream())
                    {
                        azureResponse.GetResponseStream().CopyTo(wavMem);
                        return wavMem.ToArray();
                    }
                }
                catch (WebException webEx)
                {
                    if (webEx.Response != null)
                    {
                        using (StreamReader errReader = new StreamReader(webEx.Response.GetResponseStream()))
                        {
                            Plugin.Log.LogError("[NEMESIS VOZ] Erro Azure TTS: " + errReader.ReadToEnd());
                        }
                    }
                    else
                    {
                        Plugin.Log.LogError("[NEMESIS VOZ] Falha de rede Azure TTS: " + webEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[NEMESIS VOZ] Erro geral Azure TTS: " + ex.Message);
                }
                return null;
            });
        }
        #endregion

        #region Consolidação de Final de Partida
        /// <summary>
        /// Needs at least 3 session events and a key. The events sent are cleared only after a
        /// non-empty summary is saved, so a failed request leaves them in place for a later call,
        /// and events added while it runs stay for the next summary.
        /// </summary>
        public static async Task SummarizeAndSaveMatchAsync()
        {
            if (NemesisMemory.CurrentSessionEvents.Count < 3) return;

            string apiKey = Plugin.GeminiApiKey.Value?.Trim();
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey == "COLE_SUA_CHAVE_GEMINI_AQUI") return;

            int summarizedCount = NemesisMemory.CurrentSessionEvents.Count;
            string sessionLog = string.Join("\n", NemesisMemory.CurrentSessionEvents);
            string summaryPrompt = "Analise este registro de uma partida de Lethal Company e escreva UMA UNICA frase curta resumindo o fato mais marcante, quem morreu ou o que os jogadores falaram, para voce lembrar na proxima vez que encontra-los:\n\n" + sessionLog;
            string escapedPrompt = EscapeJson(summaryPrompt);

            string jsonBody = "{\"contents\":[{\"parts\":[{\"text\":\"" + escapedPrompt + "\"}]}]}";

            // Usa o modelo Flash Lite na consolidação
            string responseString = await SendGeminiRequestWindowsAsync("gemini-3.5-flash-lite", apiKey, jsonBody);
            if (!string.IsNullOrEmpty(responseString))
            {
                string summary = ExtractTextFromGeminiJson(responseString);
                if (!string.IsNullOrEmpty(summary))
                {
                    NemesisMemory.SavePermanentMemory(summary);
                    NemesisMemory.CurrentSessionEvents.RemoveRange(0, summarizedCount);
                }
            }
        }
        #endregion

        #region Utilitários JSON
        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for quotes are not doubled
        /// again. Newlines become spaces and carriage returns are dropped. Example: say "hi", then
        /// a line break, then C:\x becomes say \"hi\" C:\\x on one line.
        /// </summary>
        private static string EscapeJson(string s)
        {
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", " ")
                    .Replace("\r", "");
        }

        private static string ExtractTextFromGeminiJson(string json)
        {
            string textKey = "\"text\":";
            int index = json.IndexOf(textKey);
            if (index == -1) return null;

            int firstQuote = json.IndexOf('\"', index + textKey.Length);
            if (firstQuote == -1) return null;

            int lastQuote = firstQuote + 1;
            while (lastQuote < json.Length)
            {
                if (json[lastQuote] == '\"' && json[lastQuote - 1] != '\\')
                {
                    break;
                }
                lastQuote++;
            }

            // Running off the end means no closing quote was found, as with a truncated body.
            if (lastQuote >= json.Length) return null;

            string raw = json.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
            string clean = System.Text.RegularExpressions.Regex.Unescape(raw);
            return clean.Trim();
        }
        #endregion
    }
}
