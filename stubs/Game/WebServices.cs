// Stands in for the Gemini and Azure Speech web services, reached through a loopback proxy: the
// process's default web proxy points here, each CONNECT tunnel ends in TLS with a self-signed
// certificate, and requests are answered by path with replies computed from what was sent.
#pragma warning disable SYSLIB0014 // the plug-in's HttpWebRequest reads these obsolete globals
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GameStandIn
{
    public sealed class WebServices : IDisposable
    {
        private static readonly string[] Models = { "gemini-3.5-flash-lite", "gemini-3.8-flash" };
        private readonly string geminiKey, azureKey, withheldModel;
        private readonly X509Certificate2 certificate;
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly ConcurrentDictionary<TcpClient, bool> open = new();

        public WebServices(string geminiKey, string azureKey, string withheldModel)
        {
            (this.geminiKey, this.azureKey, this.withheldModel) = (geminiKey, azureKey, withheldModel);
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
                // Reloaded from PKCS#12 because SslStream on Linux cannot use the ephemeral key.
                certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
            }
            string hash = certificate.GetCertHashString();
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            // Whatever host the client asked for, only this stand-in's certificate is trusted.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert?.GetCertHashString() == hash;
        }

        public void Dispose()
        {
            listener.Stop();
            foreach (TcpClient client in open.Keys) client.Close();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    open[client] = true;
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream raw = client.GetStream();
                // Only HTTPS tunnels are proxied; anything else just closes.
                if (ReadHead(raw, new Dictionary<string, string>())?.StartsWith("CONNECT ") != true) return;
                raw.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                using var tls = new SslStream(raw);
                tls.AuthenticateAsServer(certificate);
                while (ServeRequest(tls)) { }
            }
            catch (Exception)
            {
                // A broken connection ends only itself.
            }
            finally
            {
                open.TryRemove(client, out _);
                client.Close();
            }
        }

        // Answers one request; false when the client has closed or asked to close.
        private bool ServeRequest(Stream stream)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string requestLine = ReadHead(stream, headers);
            if (string.IsNullOrEmpty(requestLine)) return false;
            if (headers.GetValueOrDefault("Expect", "").Contains("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }
            byte[] body = new byte[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
            stream.ReadExactly(body);

            (int status, string type, byte[] content) = Route(requestLine.Split(' ')[1], headers, body);
            // Reason phrases such as NotFound will do: clients read only the number.
            stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: {type}\r\nContent-Length: {content.Length}\r\n\r\n"));
            stream.Write(content);
            stream.Flush();
            return !"close".Equals(headers.GetValueOrDefault("Connection"), StringComparison.OrdinalIgnoreCase);
        }

        private (int, string, byte[]) Route(string target, Dictionary<string, string> headers, byte[] body)
        {
            string path = Uri.UnescapeDataString(target.Split('?')[0]);
            Match gemini = Regex.Match(path, "^/v1beta/models/([^/]+):generateContent$");
            string model = gemini.Groups[1].Value;
            if (gemini.Success)
            {
                // Gemini takes its key in the query string.
                if (Uri.UnescapeDataString(Regex.Match(target, @"[?&]key=([^&]*)").Groups[1].Value) != geminiKey)
                {
                    return Json(400, new { error = new { code = 400, message = "API key not valid. Please pass a valid API key.", status = "INVALID_ARGUMENT" } });
                }
                if (!Models.Contains(model) || model == withheldModel)
                {
                    return Json(404, new { error = new { code = 404, message = $"models/{model} is not found.", status = "NOT_FOUND" } });
                }
            }
            else if (path != "/cognitiveservices/v1" && path != "/speech/recognition/conversation/cognitiveservices/v1")
            {
                return Text(404, "Resource not found.");
            }
            else if (headers.GetValueOrDefault("Ocp-Apim-Subscription-Key") != azureKey)
            {
                return Text(401, "Access denied due to invalid subscription key.");
            }
            try
            {
                if (!gemini.Success) return path.StartsWith("/speech") ? Recognize(headers, body) : Speak(headers, body);
                using JsonDocument request = JsonDocument.Parse(body);
                string prompt = request.RootElement.GetProperty("contents")[0].GetProperty("parts")[0].GetProperty("text").GetString();
                return Json(200, new { candidates = new[] { new { content = new { parts = new[] { new { text = Reply(prompt ?? "") } }, role = "model" } } } });
            }
            catch (Exception ex)
            {
                // Malformed JSON, SSML or WAV is the client's fault; a missing espeak-ng is ours.
                return Text(ex is System.ComponentModel.Win32Exception ? 500 : 400, ex.Message);
            }
        }

        // One short sentence built from whichever of the plug-in's three prompt shapes this is.
        private static string Reply(string prompt)
        {
            // The last past match the prompt carries, so a reply shows what the creature remembers.
            Match past = Regex.Match(prompt, @"(?s)PASSADAS.*?===(.*?)===");
            string remembers = past.Success ? $", e eu lembro: {Words(past.Groups[1].Value.Split(" - ")[^1], 8)}" : "";
            Match said = Regex.Match(prompt, "(?s)AGORA: O jogador (.+?) acabou de dizer: \"(.*)\"");
            if (said.Success) return $"{Words(said.Groups[1].Value, 3)}, eu ouvi voce dizer '{Words(said.Groups[2].Value, 10)}'{remembers}.";
            Match situation = Regex.Match(prompt, @"(?s)SITUACAO ATUAL: (.*?)(\. Fale|$)");
            if (situation.Success) return $"Eu sei: {Words(situation.Groups[1].Value, 10)}{remembers}.";
            if (!prompt.Contains("resumindo")) return $"Contei {Words(prompt, int.MaxValue).Split(' ').Length} palavras suas, e nenhuma vai te salvar.";
            // Events are "[HH:mm] ..." lines, maybe after "- "; the plug-in sends newlines as spaces.
            var events = Regex.Matches(prompt, @"(?s)\[\d\d:\d\d\] (.*?)(?=\s*(-\s*)?\[\d\d:\d\d\]|\s*$)");
            return events.Count == 0 ? "Nada aconteceu nesta partida." : $"Lembro de {events.Count} eventos, o ultimo foi: {Words(events[^1].Groups[1].Value, 10)}.";
        }

        // The first few words, without quotes or backslashes, so the reply stays one quotable line.
        private static string Words(string text, int count)
        {
            string[] words = text.Replace("\"", "").Replace("\\", "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", words.Take(count)) + (words.Length > count ? "..." : "");
        }

        private static (int, string, byte[]) Speak(Dictionary<string, string> headers, byte[] body)
        {
            XElement speak = XDocument.Parse(Encoding.UTF8.GetString(body)).Root;
            XElement prosody = speak.Descendants().FirstOrDefault(e => e.Name.LocalName == "prosody") ?? speak;
            // espeak-ng's defaults are pitch 50 and 175 words a minute; the percentages scale them.
            int pitch = Math.Clamp((int)Math.Round(50 * (1 + Percent(prosody, "pitch"))), 0, 99);
            int speed = (int)Math.Round(175 * (1 + Percent(prosody, "rate")));
            Match khz = Regex.Match(headers.GetValueOrDefault("X-Microsoft-OutputFormat", ""), @"(\d+)khz");
            int rate = khz.Success ? int.Parse(khz.Groups[1].Value) * 1000 : 16000;

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                // The leading space keeps text that starts with '-' from being read as an option.
                string[] args = { "-v", "pt-br", "-p", pitch.ToString(), "-s", speed.ToString(), "-w", file, " " + prosody.Value.Trim() };
                using (Process espeak = Process.Start("espeak-ng", args)) espeak.WaitForExit();
                using var reader = new WaveFileReader(file);
                var wav = new MemoryStream();
                WaveFileWriter.WriteWavFileToStream(wav, new WdlResamplingSampleProvider(reader.ToSampleProvider(), rate).ToWaveProvider16());
                return (200, "audio/wav", wav.ToArray());
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static double Percent(XElement element, string attribute) =>
            double.Parse(((string)element.Attribute(attribute) ?? "0%").TrimEnd('%'), CultureInfo.InvariantCulture) / 100;

        private static (int, string, byte[]) Recognize(Dictionary<string, string> headers, byte[] body)
        {
            Match declared = Regex.Match(headers.GetValueOrDefault("Content-Type", ""), @"samplerate=(\d+)");
            using var reader = new WaveFileReader(new MemoryStream(body));
            if (declared.Groups[1].Value != reader.WaveFormat.SampleRate.ToString()) return Text(400, "The samplerate does not match the audio.");

            // Speech is taken to be every 20 ms window whose RMS is above 2% of full scale.
            ISampleProvider samples = reader.ToSampleProvider();
            float[] window = new float[Math.Max(1, reader.WaveFormat.SampleRate / 50) * reader.WaveFormat.Channels];
            var voiced = new List<int>();
            for (int index = 0, read; (read = samples.Read(window, 0, window.Length)) > 0; index++)
            {
                if (Math.Sqrt(window.Take(read).Sum(s => s * s) / read) > 0.02) voiced.Add(index);
            }
            if (voiced.Count == 0) return Json(200, new { RecognitionStatus = "InitialSilenceTimeout", Offset = 0, Duration = 0 });

            // A pause longer than a quarter second starts a new burst of speech.
            int bursts = 1 + voiced.Zip(voiced.Skip(1), (a, b) => b - a).Count(gap => gap > 12);
            string text = $"Eu falei por {(voiced.Count * 0.02).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',')} segundos em {bursts} {(bursts == 1 ? "trecho" : "trechos")}.";
            // Offset and duration are in 100 ns ticks, as Azure gives them.
            return Json(200, new { RecognitionStatus = "Success", DisplayText = text, Offset = voiced[0] * 200000L, Duration = (voiced[^1] - voiced[0] + 1) * 200000L });
        }

        private static (int, string, byte[]) Text(int status, string message) => (status, "text/plain", Encoding.UTF8.GetBytes(message));

        private static (int, string, byte[]) Json(int status, object value) => (status, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));

        // Reads the first line (null at end of stream) and the headers up to the blank line.
        private static string ReadHead(Stream stream, Dictionary<string, string> headers)
        {
            string first = ReadLine(stream);
            for (string line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            return first;
        }

        // Byte by byte, so nothing past the line (such as the TLS handshake) is consumed.
        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') line.Append((char)b);
            }
            return b < 0 && line.Length == 0 ? null : line.ToString();
        }
    }
}
