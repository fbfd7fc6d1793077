using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using BepInEx;

namespace NemesisMod
{
    /// <summary>
    /// All state is static and lasts for the whole process. Permanent memories live in a text file
    /// with one entry per line.
    /// </summary>
    public class NemesisMemory
    {
        // 🌌 LOCAL DE SALVAMENTO: Salva na pasta de configuração do BepInEx
        private static readonly string MemoryFilePath = Path.Combine(Paths.ConfigPath, "Nemesis_LongTermMemory.txt");

        // Lista de lembranças permanentes carregadas do PC (ex: "Ativou Bomba Nuclear de T3")
        public static List<string> PermanentMemories = new List<string>();

        // Logs rápidos da sessão atual (ex: "Bateu em mim no escuro", "Matou um Snare Flea")
        public static List<string> CurrentSessionEvents = new List<string>();

        public static void LoadMemory()
        {
            try
            {
                if (File.Exists(MemoryFilePath))
                {
                    // Every line, blank ones included, becomes an entry, replacing whatever the
                    // list held.
                    string[] lines = File.ReadAllLines(MemoryFilePath, Encoding.UTF8);
                    PermanentMemories = new List<string>(lines);
                    Plugin.Log.LogInfo($"[NEMESIS MEMORIA] {PermanentMemories.Count} memorias antigas carregadas do PC.");
                }
                else
                {
                    // The file and the list start with the same seed text so both agree from the
                    // first run.
                    File.WriteAllText(MemoryFilePath, "A entidade despertou pela primeira vez. Ainda nao conhece estes humanos.\n", Encoding.UTF8);
                    PermanentMemories.Add("A entidade despertou pela primeira vez. Ainda nao conhece estes humanos.");
                    Plugin.Log.LogInfo("[NEMESIS MEMORIA] Novo arquivo de memoria criado!");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[NEMESIS MEMORIA] Erro ao carregar memoria: {ex.Message}");
            }
        }

        public static void AddSessionEvent(string eventDescription)
        {
            // Local 24-hour time only; events on different days can't be told apart.
            string timeStr = DateTime.Now.ToString("HH:mm");
            string entry = $"[{timeStr}] {eventDescription}";
            CurrentSessionEvents.Add(entry);
            Plugin.Log.LogInfo($"[NEMESIS LOG] Evento anotado: {entry}");
        }

        // 💾 GRAVA PERMANENTEMENTE EM DISCO: Resumo final no fim da partida
        public static void SavePermanentMemory(string newMemory)
        {
            try
            {
                // Local date in day/month/year order, prefixed in parentheses.
                string dateStr = DateTime.Now.ToString("dd/MM/yyyy");
                string formattedMemory = $"({dateStr}) {newMemory}";
                
                // Adiciona na lista ativa
                PermanentMemories.Add(formattedMemory);

                // Grava no disco
                File.AppendAllText(MemoryFilePath, formattedMemory + Environment.NewLine, Encoding.UTF8);
                Plugin.Log.LogInfo($"[NEMESIS MEMORIA] Nova lembranca gravada para sempre: {formattedMemory}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[NEMESIS MEMORIA] Erro ao salvar memoria: {ex.Message}");
            }
        }

        // 🧠 CONSTRÓI O CONTEXTO: Passa todas as memórias antigas + os últimos 15 eventos atuais pro Gemini
        public static string BuildContextForAI()
        {
            StringBuilder sb = new StringBuilder();
            
            sb.AppendLine("=== MEMORIAS DE PARTIDAS PASSADAS (O QUE VOCE LEMBRA DESTES JOGADORES) ===");
            foreach (var mem in PermanentMemories)
            {
                sb.AppendLine($"- {mem}");
            }

            // The leading "\n" plus AppendLine leaves a blank line between the two sections.
            sb.AppendLine("\n=== O QUE ACONTECEU NESTA PARTIDA HOJE ===");
            // Passa os últimos 15 eventos da sessão atual pra não estourar o contexto do Gemini
            int firstRecentEvent = Math.Max(0, CurrentSessionEvents.Count - 15);
            for (int i = firstRecentEvent; i < CurrentSessionEvents.Count; i++)
            {
                sb.AppendLine($"- {CurrentSessionEvents[i]}");
            }

            return sb.ToString();
        }
    }
}
