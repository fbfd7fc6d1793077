/*
 * Client-side copy of the creature, shown and heard from state the host sends. ReceiveNetworkState
 * creates the one shared Instance on the first state received and afterwards only updates its
 * target pose, hunting and stunned flags and animator booleans. Start, run by Unity after
 * creation, builds the model or a plain capsule, a collider, a red eye light and three audio
 * sources. Update then eases the transform toward the target and drives the breathing loop. The
 * other static methods act on that instance and do nothing while it does not exist, and hits are
 * forwarded to the host rather than applied here.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using GameNetcodeStuff;
using Unity.Netcode;
using Dissonance;
using Dissonance.Audio.Capture;

namespace NemesisMod
{
    public class NemesisClientMirror : MonoBehaviour, IHittable
    {
        public static NemesisClientMirror Instance;

        private Animator customAnimator;
        private AudioSource voiceSource;
        private AudioSource stepSource;
        private AudioSource breathingSource;

        private Vector3 targetPos;
        private float targetRotY;
        private bool isHunting = false;
        private bool isStunned = false;

        /// <summary>
        /// When the prefab is missing, the bundle is reloaded here before the object is created,
        /// because Start instantiates the prefab soon after.
        /// </summary>
        public static void ReceiveNetworkState(Vector3 pos, float rotY, bool walking, bool running, bool hunting, bool stunned)
        {
            if (Instance == null)
            {
                if (NemesisCreature.NemesisVisualPrefab == null)
                {
                    Plugin.Log.LogWarning("[NEMESIS CLIENTE] NemesisVisualPrefab estava null! Tentando recarregar nemesisbundle...");
                    NemesisCreature.LoadAssetBundle();
                }

                GameObject mirrorObj = new GameObject("NemesisClientMirror");
                mirrorObj.transform.position = pos;
                mirrorObj.transform.rotation = Quaternion.Euler(0, rotY, 0);
                Instance = mirrorObj.AddComponent<NemesisClientMirror>();
                Instance.targetPos = pos;
                Instance.targetRotY = rotY;
                Plugin.Log.LogInfo("[NEMESIS CLIENTE] Espelho criado! Modelo3D carregado = " + (NemesisCreature.NemesisVisualPrefab != null));
            }

            Instance.targetPos = pos;
            Instance.targetRotY = rotY;
            Instance.isHunting = hunting;
            Instance.isStunned = stunned;

            // Start has not run right after creation, so on that first call the animator is still
            // null and the walking and running flags are dropped. Later updates set them.
            if (Instance.customAnimator != null)
            {
                Instance.customAnimator.SetBool("IsWalking", walking);
                Instance.customAnimator.SetBool("IsRunning", running);
            }
        }

        /// <summary>
        /// Clearing Instance lets the next ReceiveNetworkState build a fresh copy.
        /// </summary>
        public static void DespawnMirror()
        {
            if (Instance != null)
            {
                UnityEngine.Object.Destroy(Instance.gameObject);
                Instance = null;
            }
        }

        /// <summary>
        /// Event 1 plays the chase-start clip on the step source at volume 0.7, with pitch between
        /// 0.95 and 1.05. Event 2 fires the Attack trigger, and any other value does nothing.
        /// </summary>
        public static void TriggerRemoteSfx(byte eventType)
        {
            if (Instance == null) return;
            if (eventType == 1 && Instance.stepSource != null && NemesisCreature.NemesisChaseStartClip != null)
            {
                Instance.stepSource.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
                Instance.stepSource.PlayOneShot(NemesisCreature.NemesisChaseStartClip, 0.7f);
            }
            else if (eventType == 2 && Instance.customAnimator != null)
            {
                Instance.customAnimator.SetTrigger("Attack");
            }
        }

        /// <summary>
        /// Packet layout: a 4-byte sample rate read with BitConverter in the machine's byte order,
        /// then one unsigned 8-bit mono sample per byte. At least one sample byte is required, and
        /// a rate of zero or below is rejected.
        /// </summary>
        public static void PlayRemoteVoice8Bit(byte[] packedData)
        {
            if (Instance == null || Instance.voiceSource == null || packedData == null || packedData.Length <= 4) return;

            int sampleRate = BitConverter.ToInt32(packedData, 0);
            if (sampleRate <= 0) return;
            int dataLen = packedData.Length - 4;
            float[] samples = new float[dataLen];
            for (int i = 0; i < dataLen; i++)
            {
                // Maps bytes centered on 128 to floats: 0 gives -1, 128 gives 0 and 255 gives
                // 127/128, about 0.992.
                samples[i] = (packedData[4 + i] - 128) / 128f;
            }

            AudioClip voiceClip = AudioClip.Create("NemesisRemoteVoice", dataLen, 1, sampleRate, false);
            voiceClip.SetData(samples, 0);

            Instance.voiceSource.spatialBlend = 1.0f;
            Instance.voiceSource.pitch = 0.92f;
            Instance.voiceSource.volume = 1.0f;
            // Example: 16000 samples at 8000 Hz make a 2 s clip, which plays at pitch 0.92 for
            // about 2.17 s; the clip is destroyed after that delay.
            Instance.voiceSource.PlayOneShot(voiceClip);
            // Freed once played; the slower pitch lengthens the playing time.
            UnityEngine.Object.Destroy(voiceClip, voiceClip.length / Instance.voiceSource.pitch);
            Plugin.Log.LogInfo("[NEMESIS CLIENTE] Reproduzindo voz 3D do Nemesis!");
        }

        /// <summary>
        /// customAnimator is found while instantiating the prefab, and the eye light and footstep
        /// events below depend on it, so that step comes first.
        /// </summary>
        void Start()
        {
            gameObject.layer = 19; // Enemies Layer padrao
            // The capsule spans from the object's origin up to 2.3 units (center 1.15, half-height
            // 1.15). It is the volume whose hits reach Hit.
            CapsuleCollider collider = gameObject.AddComponent<CapsuleCollider>();
            collider.center = new Vector3(0f, 1.15f, 0f);
            collider.radius = 0.55f;
            collider.height = 2.3f;

            GameObject visualObj = null;

            if (NemesisCreature.NemesisVisualPrefab != null)
            {
                visualObj = UnityEngine.Object.Instantiate(NemesisCreature.NemesisVisualPrefab, transform);
                visualObj.transform.localPosition = Vector3.zero;
                visualObj.transform.localRotation = Quaternion.identity;

                customAnimator = visualObj.GetComponentInChildren<Animator>();
                if (customAnimator != null)
                {
                    customAnimator.applyRootMotion = false;
                }

                // When HDRP/Lit is found, each material is switched to it. The texture and color
                // are read before the switch so they can be written into HDRP/Lit's _BaseColorMap
                // and _BaseColor afterwards.
                Shader hdrpLitShader = Shader.Find("HDRP/Lit");
                if (hdrpLitShader != null)
                {
                    Renderer[] renderers = visualObj.GetComponentsInChildren<Renderer>(true);
                    foreach (Renderer r in renderers)
                    {
                        r.enabled = true; // FORCA A VISUALIZACAO SEMPRE LIGADA!
                        foreach (Material mat in r.materials)
                        {
                            Texture mainTex = mat.mainTexture;
                            Color col = mat.color;
                            bool isEyes = mat.name.Contains("Nemesis_Eyes");

                            // Troca o shader para HDRP/Lit mantendo textura e cor
                            mat.shader = hdrpLitShader;

                            if (mainTex != null)
                            {
                                mat.SetTexture("_BaseColorMap", mainTex);
                            }
                            mat.SetColor("_BaseColor", col);

                            // Eye materials get a red emissive color far above 1 in the red
                            // channel, so they glow.
                            if (isEyes)
                            {
                                mat.EnableKeyword("_EMISSIVE_COLOR_MAP");
                                mat.SetColor("_EmissiveColor", new Color(35f, 0.2f, 0.2f, 1.0f));
                                mat.SetFloat("_EmissiveExposureWeight", 0f);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without the prefab, a scaled primitive capsule is shown. Its own collider is
                // removed so that the root capsule stays the only collider.
                visualObj = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                visualObj.transform.SetParent(transform);
                visualObj.transform.localPosition = new Vector3(0f, 1.15f, 0f);
                visualObj.transform.localScale = new Vector3(0.8f, 1.15f, 0.8f);
                UnityEngine.Object.Destroy(visualObj.GetComponent<Collider>());
                Plugin.Log.LogError("[NEMESIS CLIENTE] Usando silhueta fallback porque nemesisbundle nao foi encontrado na pasta plugins!");
            }

            // LUZ VERMELHA DOS OLHOS
            Transform headBone = (customAnimator != null) ? customAnimator.GetBoneTransform(HumanBodyBones.Head) : null;
            GameObject eyeLightObj = new GameObject("NemesisEyeLight");
            // With a Head bone, the light follows head animation; otherwise it sits at a fixed
            // offset on the visual.
            if (headBone != null)
            {
                eyeLightObj.transform.SetParent(headBone);
                eyeLightObj.transform.localPosition = new Vector3(0f, 0.05f, 0.14f);
            }
            else
            {
                eyeLightObj.transform.SetParent(visualObj.transform);
                eyeLightObj.transform.localPosition = new Vector3(0f, 1.02f, 0.12f);
            }
            Light eyeLight = eyeLightObj.AddComponent<Light>();
            eyeLight.type = LightType.Point;
            eyeLight.color = new Color(1f, 0.05f, 0.05f);
            eyeLight.intensity = 5.5f;
            eyeLight.range = 2.2f;
            eyeLight.shadows = LightShadows.None;

            // 3D VOICE
            voiceSource = gameObject.AddComponent<AudioSource>();
            voiceSource.spatialBlend = 1.0f;
            voiceSource.maxDistance = 30f;
            voiceSource.rolloffMode = AudioRolloffMode.Linear;

            AudioReverbFilter reverbFilter = gameObject.AddComponent<AudioReverbFilter>();
            reverbFilter.reverbPreset = AudioReverbPreset.Cave;
            AudioDistortionFilter distFilter = gameObject.AddComponent<AudioDistortionFilter>();
            distFilter.distortionLevel = 0.35f;
            AudioEchoFilter echoFilter = gameObject.AddComponent<AudioEchoFilter>();
            echoFilter.delay = 140f;
            echoFilter.decayRatio = 0.35f;

            // 3D STEPS & EVENTS
            stepSource = gameObject.AddComponent<AudioSource>();
            stepSource.spatialBlend = 1.0f;
            stepSource.maxDistance = 24f;
            stepSource.minDistance = 2f;
            stepSource.rolloffMode = AudioRolloffMode.Linear;

            // NemesisAudioEvents goes on the Animator's GameObject because Unity delivers
            // animation events to components there. Footstep events then play through stepSource.
            if (customAnimator != null && NemesisCreature.NemesisStepClips != null)
            {
                NemesisAudioEvents mirrorAudioEvts = customAnimator.gameObject.AddComponent<NemesisAudioEvents>();
                mirrorAudioEvts.sfxSource = stepSource;
                mirrorAudioEvts.stepClips = NemesisCreature.NemesisStepClips;
            }

            // BREATHING LOOP (HEAVY HUNTING BREATHING)
            breathingSource = gameObject.AddComponent<AudioSource>();
            breathingSource.spatialBlend = 1.0f;
            breathingSource.maxDistance = 18f;
            breathingSource.minDistance = 1.5f;
            breathingSource.rolloffMode = AudioRolloffMode.Linear;
            breathingSource.loop = true;
            breathingSource.volume = 0.55f;
            // Breathing starts only when a clip exists, and Update pauses and resumes it from then
            // on.
            if (NemesisCreature.NemesisBreathingClip != null)
            {
                breathingSource.clip = NemesisCreature.NemesisBreathingClip;
                breathingSource.Play();
            }
        }

        /// <summary>
        /// Lerp and Slerp with t = deltaTime × 15 close a share of the remaining gap each frame. At
        /// 60 fps t is 0.25, a quarter of the distance; below 15 fps t reaches 1 and the pose snaps
        /// to the target.
        /// </summary>
        void Update()
        {
            transform.position = Vector3.Lerp(transform.position, targetPos, Time.deltaTime * 15f);
            Quaternion targetRot = Quaternion.Euler(0, targetRotY, 0);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * 15f);

            if (breathingSource != null && NemesisCreature.NemesisBreathingClip != null)
            {
                // Breathing pauses while stunned or while the voice source plays. Otherwise it
                // resumes, louder and higher while hunting (pitch 1.15, volume 0.85) than when not
                // (0.88, 0.55).
                if (isStunned || (voiceSource != null && voiceSource.isPlaying))
                {
                    if (breathingSource.isPlaying) breathingSource.Pause();
                }
                else
                {
                    if (!breathingSource.isPlaying) breathingSource.Play();
                    breathingSource.pitch = isHunting ? 1.15f : 0.88f;
                    breathingSource.volume = isHunting ? 0.85f : 0.55f;
                }
            }
        }

        /// <summary>
        /// Nothing is applied locally. The hitter's username, or an empty string when there is no
        /// player, is sent to the host, and true is always returned.
        /// </summary>
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            string hitter = (playerWhoHit != null) ? playerWhoHit.playerUsername : "";
            NemesisNetwork.SendHitToHost(hitter);
            return true;
        }
    }
}
