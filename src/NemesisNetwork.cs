/*
 * Relays the creature between the host, which simulates it, and clients, which only show a mirror,
 * using Netcode named messages. RegisterHandlers has to run once a session's messaging manager
 * exists, or incoming messages find no handler. After that, Broadcast methods go from the host to
 * all clients and Send methods go from a client to the host. Each one returns early on the wrong
 * side or with no session. Each sender writes its fields in exactly the order its handler reads
 * them, so both sides must change together.
 */
using System;
using System.IO;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using GameNetcodeStuff;
using NAudio.Wave;

namespace NemesisMod
{
    /// <summary>
    /// Named messages between the host, who runs the creature, and the clients, who show its
    /// mirror. Client-bound handlers do nothing on the host and host-bound ones nothing on a client.
    /// </summary>
    public static class NemesisNetwork
    {
        #region Nomes das Mensagens
        /// <summary>
        /// A handler is found only by this string, so host and clients must use identical names;
        /// changing one on a single side stops that message from reaching its handler.
        /// </summary>
        private const string StateMsg = "Nemesis_State";
        private const string SfxMsg = "Nemesis_Sfx";
        private const string KillMsg = "Nemesis_Kill";
        private const string VoiceMsg = "Nemesis_Voice";
        private const string HitMsg = "Nemesis_Hit";
        private const string ClientVoiceMsg = "Nemesis_ClientVoice";
        #endregion

        // A new network session brings a new messaging manager, which needs its own handlers.
        private static CustomMessagingManager registeredOn;

        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        private static CustomMessagingManager Messaging => NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;

        #region Registro
        public static void RegisterHandlers()
        {
            CustomMessagingManager messaging = Messaging;
            // Registers nothing when there is no session yet, or when this same manager already
            // holds the handlers. Repeated calls within one session are therefore harmless, while
            // a new session's manager gets its own set.
            if (messaging == null || messaging == registeredOn) return;
            registeredOn = messaging;

            messaging.RegisterNamedMessageHandler(StateMsg, (sender, reader) =>
            {
                if (IsHost) return;
                // Reads in the order BroadcastState writes: position, yaw, then the walking,
                // running, hunting and stunned flags.
                reader.ReadValueSafe(out Vector3 pos);
                reader.ReadValueSafe(out float rotY);
                reader.ReadValueSafe(out bool walking);
                reader.ReadValueSafe(out bool running);
                reader.ReadValueSafe(out bool hunting);
                reader.ReadValueSafe(out bool stunned);
                NemesisClientMirror.ReceiveNetworkState(pos, rotY, walking, running, hunting, stunned);
            });

            messaging.RegisterNamedMessageHandler(SfxMsg, (sender, reader) =>
            {
                if (IsHost) return;
                reader.ReadValueSafe(out byte eventType);
                NemesisClientMirror.TriggerRemoteSfx(eventType);
            });

            messaging.RegisterNamedMessageHandler(KillMsg, (sender, reader) =>
            {
                if (IsHost) return;
                // The kill goes to every client; only the one whose local player has this id acts,
                // and an already dead player is skipped so a repeated order cannot kill twice.
                reader.ReadValueSafe(out ulong clientId);
                reader.ReadValueSafe(out Vector3 force);
                PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (local == null || local.playerClientId != clientId || local.isPlayerDead) return;
                Plugin.Log.LogInfo("[NEMESIS REDE] O Host ordenou: o Nemesis matou voce!");
                local.KillPlayer(force, true, CauseOfDeath.Mauling, 1, default(Vector3));
            });

            messaging.RegisterNamedMessageHandler(VoiceMsg, (sender, reader) =>
            {
                if (IsHost) return;
                // The packet is BroadcastVoiceWav's byte array: a 4-byte sample rate followed by
                // one unsigned byte per sample.
                reader.ReadValueSafe(out byte[] packet);
                NemesisClientMirror.PlayRemoteVoice8Bit(packet);
            });

            messaging.RegisterNamedMessageHandler(HitMsg, (sender, reader) =>
            {
                // A client that hits its mirror only reports it; the host applies the hit to the
                // one live creature, and drops it when none exists.
                if (!IsHost) return;
                reader.ReadValueSafe(out string hitterName);
                if (NemesisCreature.ActiveInstance == null) return;
                Plugin.Log.LogInfo($"[NEMESIS REDE] Cliente {sender} acertou o espelho ({hitterName}).");
                // The hitter is matched by username, so a name no player carries makes FindPlayer
                // return null and the hit is applied with no player.
                NemesisCreature.ActiveInstance.Hit(1, Vector3.zero, FindPlayer(p => p.playerUsername == hitterName), true, 1);
            });

            messaging.RegisterNamedMessageHandler(ClientVoiceMsg, (sender, reader) =>
            {
                // The check comes before any read, so speech arriving while no listener exists is
                // discarded unread.
                if (!IsHost || NemesisListener.Instance == null) return;
                reader.ReadValueSafe(out ulong clientId);
                reader.ReadValueSafe(out int sampleRate);
                reader.ReadValueSafe(out byte[] pcm8);
                float[] samples = new float[pcm8.Length];
                for (int i = 0; i < pcm8.Length; i++)
                {
                    // Undoes the 8-bit encoding: byte 0 gives -1, 128 gives 0 and 255 gives
                    // 127/128, about 0.992.
                    samples[i] = (pcm8[i] - 128) / 128f;
                }
                PlayerControllerB speaker = FindPlayer(p => p.playerClientId == clientId);
                Plugin.Log.LogInfo($"[NEMESIS REDE] Fala recebida do cliente {clientId} ({pcm8.Length} bytes a {sampleRate} Hz).");
                byte[] wav = NemesisListener.Instance.ConvertSamplesToWav(samples, sampleRate);
                NemesisListener.Instance.ProcessRemoteClientVoice(speaker, speaker != null ? speaker.playerUsername : null, wav, sampleRate);
            });

            Plugin.Log.LogInfo($"[NEMESIS REDE] Mensagens registradas (host = {IsHost}).");
        }

        /// <summary>
        /// Returns the first non-null player the predicate accepts, or null when the round or its
        /// player list is missing or nothing matches; nulls are skipped before the predicate runs.
        /// </summary>
        private static PlayerControllerB FindPlayer(Predicate<PlayerControllerB> match)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return null;
            return Array.Find(StartOfRound.Instance.allPlayerScripts, p => p != null && match(p));
        }
        #endregion

        #region Host para Clientes
        public static void BroadcastState(Vector3 pos, float rotY, bool walking, bool running, bool hunting, bool stunned)
        {
            if (!IsHost || Messaging == null) return;
            // The payload is 12 + 4 + 4 × 1 = 20 bytes; with no maximum given, the writer cannot
            // grow past its 32 bytes.
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(pos);
                writer.WriteValueSafe(rotY);
                writer.WriteValueSafe(walking);
                writer.WriteValueSafe(running);
                writer.WriteValueSafe(hunting);
                writer.WriteValueSafe(stunned);
                // Unreliable sequenced delivery may lose a state, or drop one arriving after a
                // newer one, which suits a snapshot that a later one replaces.
                Messaging.SendNamedMessageToAll(StateMsg, writer, NetworkDelivery.UnreliableSequenced);
            }
        }

        public static void BroadcastSfxEvent(byte eventType)
        {
            if (!IsHost || Messaging == null) return;
            using (FastBufferWriter writer = new FastBufferWriter(1, Allocator.Temp))
            {
                writer.WriteValueSafe(eventType);
                // Sound events are one-off, so they are sent reliably; a lost one would never be
                // repeated.
                Messaging.SendNamedMessageToAll(SfxMsg, writer, NetworkDelivery.Reliable);
            }
        }

        public static void BroadcastKillPlayer(ulong clientId, Vector3 force)
        {
            if (!IsHost || Messaging == null) return;
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(clientId);
                writer.WriteValueSafe(force);
                Messaging.SendNamedMessageToAll(KillMsg, writer, NetworkDelivery.Reliable);
            }
            Plugin.Log.LogInfo($"[NEMESIS REDE] Morte enviada ao cliente {clientId}.");
        }

        /// <summary>Sends the 16-bit WAV as the packet PlayRemoteVoice8Bit reads: the sample rate, then unsigned 8-bit samples.</summary>
        public static void BroadcastVoiceWav(byte[] wav)
        {
            if (!IsHost || Messaging == null || wav == null) return;
            byte[] packet;
            using (WaveFileReader wavReader = new WaveFileReader(new MemoryStream(wav)))
            {
                float[] samples = new float[wavReader.SampleCount];
                int count = wavReader.ToSampleProvider().Read(samples, 0, samples.Length);
                packet = new byte[4 + count];
                BitConverter.GetBytes(wavReader.WaveFormat.SampleRate).CopyTo(packet, 0);
                for (int i = 0; i < count; i++)
                {
                    // Clamping keeps the cast within a byte: -1 gives -127 + 128 = 1, 0 gives 128
                    // and 1 gives 255; decoding as (b - 128) / 128 returns about -0.992, 0 and
                    // 0.992.
                    packet[4 + i] = (byte)((Mathf.Clamp(samples[i], -1f, 1f) * 127f) + 128f);
                }
            }
            // packet.Length + 4 leaves room for the 4-byte length that WriteValueSafe puts before
            // an array.
            using (FastBufferWriter writer = new FastBufferWriter(packet.Length + 4, Allocator.Temp))
            {
                writer.WriteValueSafe(packet);
                // Fragmented delivery lets a clip larger than one network packet be split and
                // rebuilt in order.
                Messaging.SendNamedMessageToAll(VoiceMsg, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            Plugin.Log.LogInfo($"[NEMESIS REDE] Voz enviada aos clientes ({packet.Length} bytes).");
        }
        #endregion

        #region Cliente para Host
        public static void SendHitToHost(string hitterName)
        {
            if (IsHost || Messaging == null) return;
            // Starts at 64 bytes and may grow up to 1024 as the name's length requires.
            using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp, 1024))
            {
                writer.WriteValueSafe(hitterName);
                Messaging.SendNamedMessage(HitMsg, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        public static void SendClientVoiceToHost(ulong clientId, int sampleRate, byte[] pcm8)
        {
            if (IsHost || Messaging == null) return;
            // The 16 extra bytes cover the 8-byte client id, the 4-byte rate and the array's
            // 4-byte length prefix.
            using (FastBufferWriter writer = new FastBufferWriter(pcm8.Length + 16, Allocator.Temp))
            {
                writer.WriteValueSafe(clientId);
                writer.WriteValueSafe(sampleRate);
                writer.WriteValueSafe(pcm8);
                Messaging.SendNamedMessage(ClientVoiceMsg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }
        #endregion
    }
}
