using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace NemesisMod
{
    /// <summary>
    /// The plug-in's start: binds the .cfg keys, loads memory and the bundle, creates the voice
    /// listener, and follows the round by polling the ship phase each frame.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "nemesismod.nemesis";
        public const string PluginName = "Nemesis";
        public const string PluginVersion = "1.0.0";

        #region Configuracao
        public static ManualLogSource Log;
        public static ConfigEntry<string> GeminiApiKey;
        public static ConfigEntry<string> AzureSpeechKey;
        public static ConfigEntry<string> AzureSpeechRegion;
        public static ConfigEntry<string> PlayerRealNames;
        #endregion

        // The game starts in orbit, so the first change seen is the landing.
        private bool wasInShipPhase = true;

        private void Awake()
        {
            Log = Logger;
            GeminiApiKey = Config.Bind("Chaves", "GeminiApiKey", "COLE_SUA_CHAVE_GEMINI_AQUI", "Chave da API do Google Gemini (gera as falas do Nemesis)");
            AzureSpeechKey = Config.Bind("Chaves", "AzureSpeechKey", "COLE_SUA_CHAVE_AZURE_AQUI", "Chave do Azure Speech (voz do Nemesis e transcricao do microfone)");
            AzureSpeechRegion = Config.Bind("Chaves", "AzureSpeechRegion", "brazilsouth", "Regiao do recurso Azure Speech, ex: brazilsouth");
            PlayerRealNames = Config.Bind("Jogadores", "NomesReais", "", "Pares usuario=nome separados por virgula, ex: xX_Ana_Xx=Ana,bia99=Beatriz");

            NemesisMemory.LoadMemory();
            NemesisCreature.LoadAssetBundle();

            // The listener lives across scenes, like the plug-in itself.
            GameObject listenerObj = new GameObject("NemesisListener");
            UnityEngine.Object.DontDestroyOnLoad(listenerObj);
            listenerObj.AddComponent<NemesisListener>();

            Log.LogInfo($"[NEMESIS] {PluginName} {PluginVersion} carregado! A entidade aguarda nas sombras.");
        }

        private void Update()
        {
            if (StartOfRound.Instance == null) return;
            bool inShipPhase = StartOfRound.Instance.inShipPhase;
            if (inShipPhase == wasInShipPhase) return;
            wasInShipPhase = inShipPhase;

            if (!inShipPhase)
            {
                NemesisCreature.SpawnInDungeon();
            }
            else
            {
                NemesisClientMirror.DespawnMirror();
                if (NemesisNetwork.IsHost) _ = NemesisBrain.SummarizeAndSaveMatchAsync();
            }
        }

        /// <summary>The name to speak for a player: its pair in NomesReais, else the username itself.</summary>
        public static string GetRealName(string username)
        {
            if (string.IsNullOrEmpty(username) || PlayerRealNames == null) return username;
            foreach (string pair in PlayerRealNames.Value.Split(','))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq).Trim() == username) return pair.Substring(eq + 1).Trim();
            }
            return username;
        }
    }
}
