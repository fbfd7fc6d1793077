/*
 * Spawns and runs a single hostile creature inside the facility, with the host as the only side
 * that simulates it. LoadAssetBundle fills the static prefab and audio fields first.
 * SpawnInDungeon then starts a polling coroutine on the listener that creates the creature once
 * the ship has landed and the time of day passes a threshold. From then on, Start builds the
 * collider, NavMeshAgent, model, eye light and audio at runtime. Each Update picks a target, then
 * patrols, stalks a lit player, retreats, or hunts a player in darkness. It broadcasts position
 * and animation flags every 0.1 s.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace NemesisMod
{
    /// <summary>
    /// Implementing IHittable lets weapon hits reach Hit, which stuns the creature, makes it flee
    /// and records a grudge against the player who hit it.
    /// </summary>
    public class NemesisCreature : MonoBehaviour, IHittable
    {
        /// <summary>
        /// Filled by LoadAssetBundle. Start instantiates it without a null check, so the spawn
        /// coroutine refuses to spawn while it is null.
        /// </summary>
        public static GameObject NemesisVisualPrefab;
        /// <summary>
        /// Always three entries in step_1..step_3 order when the bundle loads, but any entry may be
        /// null if that asset is absent.
        /// </summary>
        public static AudioClip[] NemesisStepClips;
        public static AudioClip NemesisBreathingClip;
        public static AudioClip NemesisChaseStartClip;
        /// <summary>
        /// Set by the spawn coroutine and again in Start, and cleared in OnDestroy only when it
        /// still points at this instance.
        /// </summary>
        public static NemesisCreature ActiveInstance; // Holds the unique living entity instance

        /// <summary>
        /// Plays both footsteps, through NemesisAudioEvents, and the one-shot chase-start clip, so
        /// those two sounds share its pitch setting.
        /// </summary>
        private AudioSource stepSource;
        private NavMeshAgent agent;
        private Animator customAnimator;
        private AudioSource voiceSource;
        private AudioSource breathingSource;

        /// <summary>
        /// Makes the chase-start sound play once per darkness hunt. It is reset only when the
        /// creature leaves the darkness branch.
        /// </summary>
        private bool hasPlayedChaseSound = false;
        /// <summary>
        /// Seconds left before another kill attempt is allowed. It counts down every frame,
        /// including during stuns and door pauses.
        /// </summary>
        private float attackCooldown = 0f;
        /// <summary>
        /// Shared by PatrolDungeon (6 s between new nodes) and the stalking branch (3.5 s between
        /// new ring points), so switching modes inherits whatever time is left.
        /// </summary>
        private float stalkTimer = 0f;
        /// <summary>
        /// Seconds spent hunting a dark player. The chase only begins once it reaches 1.8; before
        /// that the creature stands still and faces the target.
        /// </summary>
        private float darknessGraceTimer = 0f;
        /// <summary>
        /// Door scans run when this drops to zero or below, then it is reloaded to 0.15.
        /// </summary>
        private float doorCheckTimer = 0f;
        /// <summary>
        /// Set to 0.45 after opening a door; while positive, the AI is frozen just like a stun.
        /// </summary>
        private float doorOpenPauseTimer = 0f;
        /// <summary>
        /// While positive in the lit branch, the agent keeps sprinting at 12 m/s toward whatever
        /// destination it was last given.
        /// </summary>
        private float startledRetreatTimer = 0f;
        /// <summary>
        /// Hysteresis flag: entering the hunt needs the player within 22 m, but once hunting the
        /// range stretches to 26 m.
        /// </summary>
        private bool isHuntingInDarkness = false;
        /// <summary>
        /// Accumulates while a lit player stays within 18 m. At 12 s it triggers a flashlight
        /// sabotage, and otherwise it drains at the same rate.
        /// </summary>
        private float flashlightStalkTimer = 0f;
        /// <summary>
        /// First whisper comes after 35 s spent within 22 m of a target, and later whispers after
        /// 40–60 s. The timer does not reset when the target moves away.
        /// </summary>
        private float spontaneousSpeechTimer = 35f;

        /// <summary>
        /// While positive, Hit ignores further hits and Update skips all AI. The flag is also sent
        /// in every state broadcast.
        /// </summary>
        private float stunTimer = 0f;             // Caida ao receber acerto (hit-react): bloqueia a IA por um instante
        /// <summary>
        /// Static guard so repeated SpawnInDungeon calls do not start a second waiting coroutine
        /// while one is still running.
        /// </summary>
        private static bool isWaitingForSpawnTime = false;
        /// <summary>
        /// Ends the coroutine's second loop once a spawn succeeds; SpawnInDungeon clears it for
        /// each new round.
        /// </summary>
        private static bool hasSpawnedToday = false;

        // *** MEMORIA DE VINGANCA (rancor): quem bateu nele vira o alvo prioritario, sobrepondo-se a luz/escuridao ***
        private string grudgeTargetSteamName = null; // steamId (playerUsername) do agressor
        /// <summary>
        /// Counts down to the next network state broadcast, which repeats every 0.1 s.
        /// </summary>
        private float netSyncTimer = 0f;

        // Local AssetBundle loading
        public static void LoadAssetBundle()
        {
            // Any exception while reading the bundle is only logged, leaving the static fields
            // null or partly filled. Start and the spawn coroutine check only the prefab for null.
            try
            {
                // The bundle file is looked up in the same folder as the mod's own assembly.
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string bundlePath = Path.Combine(path, "nemesisbundle");
                
                if (!File.Exists(bundlePath))
                {
                    Plugin.Log.LogError($"[NEMESIS CORPO] Arquivo nemesisbundle nao encontrado em: {bundlePath}");
                    return;
                }

                // If LoadFromFile returns null, nothing is assigned and no error is logged.
                AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle != null)
                {
                    // The prefab may still be null here; only success is logged, and the audio
                    // loading below runs either way.
                    NemesisVisualPrefab = bundle.LoadAsset<GameObject>("NemesisEnemy");
                    if (NemesisVisualPrefab != null)
                    {
                        Plugin.Log.LogInfo("[NEMESIS CORPO] Modelo 3D e animacoes carregados com sucesso!");
                    }

                    AudioClip s1 = bundle.LoadAsset<AudioClip>("step_1");
                    AudioClip s2 = bundle.LoadAsset<AudioClip>("step_2");
                    AudioClip s3 = bundle.LoadAsset<AudioClip>("step_3");
                    NemesisStepClips = new AudioClip[] { s1, s2, s3 };
                    NemesisBreathingClip = bundle.LoadAsset<AudioClip>("breathing");
                    NemesisChaseStartClip = bundle.LoadAsset<AudioClip>("chase_start");

                    Plugin.Log.LogInfo($"[NEMESIS AUDIO] Passos: s1={s1 != null}, s2={s2 != null}, s3={s3 != null} | Respiracao: {NemesisBreathingClip != null} | InicioCaca: {NemesisChaseStartClip != null}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[NEMESIS CORPO] Erro ao carregar AssetBundle: {ex.Message}");
            }
        }

        // Spawn inside the facility with timed clock
        public static void SpawnInDungeon()
        {
            // Non-host clients return at once and never create a creature themselves; they only
            // receive broadcast state.
            if (!NemesisNetwork.IsHost) return; // only the host materializes/synchronizes the entity

            // Reset spawn lock for new day/round
            hasSpawnedToday = false;

            // Single living entity check: if an instance already exists, destroy the previous one
            if (ActiveInstance != null) UnityEngine.Object.Destroy(ActiveInstance.gameObject);

            // A coroutine already waiting from an earlier call keeps running and picks up the
            // cleared hasSpawnedToday flag, so a second one is not started.
            if (!isWaitingForSpawnTime && RoundManager.Instance != null)
            {
                // A static method cannot run a coroutine itself; the listener, which lives across
                // scenes, hosts it, so it outlives any creature instance and sees RoundManager go.
                NemesisListener.Instance.StartCoroutine(WaitUntil333PMAndSpawn());
            }
        }

        /// <summary>
        /// Two polling phases. The first waits every 0.5 s for the ship to land, and the second
        /// checks every 1 s for the spawn time. Either phase ends early when the round managers
        /// vanish or the ship returns to ship phase.
        /// </summary>
        private static IEnumerator WaitUntil333PMAndSpawn()
        {
            // Cleared on every exit path below, so a later SpawnInDungeon can start a new wait.
            isWaitingForSpawnTime = true;
            Plugin.Log.LogInfo("[NEMESIS RELOGIO] Aguardando o pouso da nave para iniciar contagem ate as 3:33 PM...");

            // PASSO 1: Aguardar a nave chegar/pousar no planeta (entrar em fase inShipPhase = false)
            while (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                if (RoundManager.Instance == null)
                {
                    isWaitingForSpawnTime = false;
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }

            // PASSO 2: Nave pousada! O Nemesis ignora os limites de spawn de monstros do mapa
            // e aguarda pacientemente ate o horario exato de 3:33 PM.
            Plugin.Log.LogInfo("[NEMESIS RELOGIO] Nave pousada! Vigia ativa: o Nemesis despertara as 3:33 PM (independente do limite de monstros do mapa).");
            while (!hasSpawnedToday)
            {
                if (RoundManager.Instance == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
                {
                    Plugin.Log.LogInfo("[NEMESIS RELOGIO] Nave decolou antes das 3:33 PM. Vigia encerrada.");
                    isWaitingForSpawnTime = false;
                    yield break;
                }

                // Spawns once normalizedTimeOfDay reaches 0.471875. At most one spawn attempt is
                // made, because the loop breaks after this block either way.
                if (TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay >= 0.471875f)
                {
                    // Both the static reference and a scene search must come up empty, so an
                    // existing creature is never duplicated.
                    if (ActiveInstance == null && UnityEngine.Object.FindObjectOfType<NemesisCreature>() == null && NemesisVisualPrefab != null)
                    {
                        // Spawn spatially near an inside anchor node
                        GameObject[] nodes = RoundManager.Instance.insideAINodes;
                        if (nodes != null && nodes.Length > 0)
                        {
                            // One random inside AI node is picked. If SamplePosition finds no
                            // NavMesh within 10 m of it, no creature spawns this round, since the
                            // loop still breaks.
                            GameObject spawnNode = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                            NavMeshHit hit;
                            if (NavMesh.SamplePosition(spawnNode.transform.position, out hit, 10.0f, NavMesh.AllAreas))
                            {
                                GameObject nemesisObj = new GameObject("NemesisEntity");
                                nemesisObj.transform.position = hit.position;
                                // AddComponent queues Start for the next frame, which builds every
                                // other part of the creature.
                                ActiveInstance = nemesisObj.AddComponent<NemesisCreature>();
                                hasSpawnedToday = true;

                                Plugin.Log.LogInfo($"[NEMESIS SPAWN] 3:33 PM! Entidade unica materializada em: {hit.position}");

                                // Trigger ominous chat message announcing arrival
                                if (NemesisListener.Instance != null)
                                {
                                    // Speech text is passed to the listener as an instruction
                                    // describing the arrival, not as the line to be spoken.
                                    NemesisListener.Instance.ForceNemesisSpeak("Acabou de dar 3 e 33 da tarde e voce despertou nas sombras da instalacao. Diga uma frase curta e macabra anunciando sua chegada");
                                }
                            }
                        }
                    }
                    // Ends the wait whether or not a creature was created.
                    break;
                }
                yield return new WaitForSeconds(1f);
            }
            isWaitingForSpawnTime = false;
        }

        /// <summary>
        /// Builds the creature's physics, navigation, model, materials, eye light and audio, all at
        /// runtime on the bare NemesisEntity object.
        /// </summary>
        private void Start()
        {
            // Assigned again here because a creature might be added by something other than the
            // spawn coroutine.
            ActiveInstance = this;
            gameObject.layer = 19; // Enemy layer

            // Collider component
            CapsuleCollider col = gameObject.AddComponent<CapsuleCollider>();
            // Capsule center at half its 2.3 m height, so its bottom sits at the object's origin
            // on the floor.
            col.center = new Vector3(0f, 1.15f, 0f);
            col.radius = 0.55f;
            col.height = 2.3f;

            // NavMeshAgent
            agent = gameObject.AddComponent<NavMeshAgent>();
            // Update and PatrolDungeon overwrite this speed: 2.5 patrol, 4.5 retreat, 5.4 chase, 6
            // stalk and 12 startled.
            agent.speed = 3.2f; // Walk speed
            agent.angularSpeed = 360f;
            agent.acceleration = 14f;
            // The agent stops 1.2 m short of its destination, inside the 2 m kill range checked in
            // Update.
            agent.stoppingDistance = 1.2f;
            agent.radius = 0.45f;
            agent.height = 2.3f;
            agent.baseOffset = 0.0f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

            // Instantiate Custom 3D Model
            GameObject model = UnityEngine.Object.Instantiate(NemesisVisualPrefab, transform);
            // The model is a child at the origin, so the collider, agent and model share one
            // pivot.
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // Configure custom animator
            customAnimator = model.GetComponentInChildren<Animator>();
            if (customAnimator != null)
            {
                // Root motion is off so only the NavMeshAgent moves the transform, while the
                // animator just plays clips.
                customAnimator.applyRootMotion = false;
            }

            // Dynamically translate Standard/Lit shaders to HDRP/Lit
            Shader hdrpShader = Shader.Find("HDRP/Lit");
            // When HDRP/Lit cannot be found, the model keeps its bundled shaders unchanged.
            if (hdrpShader != null)
            {
                // The true argument includes renderers on inactive children, and every renderer is
                // force-enabled.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    r.enabled = true;
                    // Reading materials gives this renderer its own material instances, so the
                    // shader swap does not touch shared bundle assets.
                    Material[] mats = r.materials;
                    foreach (Material m in mats)
                    {
                        // The texture, colour and eye flag are read before the shader swap,
                        // because the new shader uses different property names (_BaseColorMap,
                        // _BaseColor).
                        Texture tex = m.mainTexture;
                        Color baseColor = m.color;
                        // Only materials whose name contains Nemesis_Eyes get the emissive
                        // treatment below.
                        bool isEmissive = m.name.Contains("Nemesis_Eyes");

                        m.shader = hdrpShader;
                        if (tex != null)
                        {
                            m.SetTexture("_BaseColorMap", tex);
                        }
                        m.SetColor("_BaseColor", baseColor);

                        // Dynamically force strong emission for the glowing red eyes
                        if (isEmissive)
                        {
                            m.EnableKeyword("_EMISSIVE_COLOR_MAP");
                            // A red channel of 35 is far above 1 and acts as an HDR intensity, so
                            // the eyes glow. With an exposure weight of 0, that brightness is not
                            // scaled by camera exposure.
                            m.SetColor("_EmissiveColor", new Color(35.0f, 0.2f, 0.2f, 1.0f));
                            m.SetFloat("_EmissiveExposureWeight", 0.0f);
                        }
                    }
                }
            }

            // Attach a glowing red light directly on the head
            Transform head = customAnimator != null ? customAnimator.GetBoneTransform(HumanBodyBones.Head) : null;
            // The light follows the head bone when the animator is humanoid. Otherwise it is fixed
            // on the model about 1.02 m up.
            GameObject lightObj = new GameObject("NemesisEyeLight");
            if (head != null)
            {
                lightObj.transform.SetParent(head);
                lightObj.transform.localPosition = new Vector3(0f, 0.05f, 0.14f);
            }
            else
            {
                lightObj.transform.SetParent(model.transform);
                lightObj.transform.localPosition = new Vector3(0f, 1.02f, 0.12f);
            }

            Light eyeLight = lightObj.AddComponent<Light>();
            eyeLight.type = LightType.Point;
            eyeLight.color = new Color(1.0f, 0.05f, 0.05f);
            eyeLight.intensity = 5.5f;
            // A short 2.2 m range with no shadows keeps the red glow around the face.
            eyeLight.range = 2.2f;
            eyeLight.shadows = LightShadows.None;

            // Audio Configurations
            voiceSource = gameObject.AddComponent<AudioSource>();
            voiceSource.spatialBlend = 1.0f; // 3D spatial
            voiceSource.maxDistance = 30f;
            voiceSource.rolloffMode = AudioRolloffMode.Linear;

            // Linear rolloff from 2 m to 24 m: full volume within 2 m, silent beyond 24 m.
            stepSource = gameObject.AddComponent<AudioSource>();
            stepSource.spatialBlend = 1.0f;
            stepSource.maxDistance = 24f;
            stepSource.minDistance = 2f;
            stepSource.rolloffMode = AudioRolloffMode.Linear;

            // Register animation event listener on the model sub-component
            if (customAnimator != null && NemesisStepClips != null)
            {
                // The event component goes on the animator's object, so animation events on the
                // clips can reach it to play footsteps.
                NemesisAudioEvents events = customAnimator.gameObject.AddComponent<NemesisAudioEvents>();
                events.sfxSource = stepSource;
                events.stepClips = NemesisStepClips;
            }

            // Nemesis breathing audio loop
            breathingSource = gameObject.AddComponent<AudioSource>();
            // Breathing has the shortest range (18 m), so players hear it only when the creature
            // is close.
            breathingSource.spatialBlend = 1.0f;
            breathingSource.maxDistance = 18f;
            breathingSource.minDistance = 1.5f;
            breathingSource.rolloffMode = AudioRolloffMode.Linear;
            breathingSource.loop = true;
            breathingSource.volume = 0.55f;
            // Without the clip the source stays silent, and UpdateBreathingAudio returns early
            // every frame.
            if (NemesisBreathingClip != null)
            {
                breathingSource.clip = NemesisBreathingClip;
                breathingSource.Play();
            }
        }

        private void OnDestroy()
        {
            // A newer instance may already have replaced the static reference, so only this
            // instance's own entry is cleared.
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        // IHittable implementation: ao ser acertado, se assusta, foge rapidamente e cai brevemente.
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Hits landing during an active stun return false and change nothing, so repeated hits
            // cannot extend the stun.
            if (stunTimer > 0f) return false;

            // The stun (2.2 s) ends before the retreat timer (2.5 s).
            stunTimer = 2.2f;
            startledRetreatTimer = 2.5f; // scare: sprint away from the player for a few seconds
            if (playerWhoHit != null)
            {
                // The grudge is stored by username and replaces any earlier aggressor. A null
                // playerWhoHit still stuns the creature but records no grudge.
                grudgeTargetSteamName = playerWhoHit.playerUsername;
                string aggressorName = Plugin.GetRealName(grudgeTargetSteamName);

                // Log and save event to shared Session Memory
                string desc = $"O jogador {aggressorName} agrediu o Nemesis com uma arma na instalacao!";
                // The event goes into this round's session memory, and a sentence goes into
                // permanent memory.
                NemesisMemory.AddSessionEvent(desc);
                NemesisMemory.SavePermanentMemory($"{aggressorName} ousou atacar o Nemesis. Guarda rancor mortal dele.");

                // Directly force a spoken reaction telling him he was attacked
                if (NemesisListener.Instance != null)
                {
                    NemesisListener.Instance.ForceNemesisSpeak($"{aggressorName} acabou de te bater com uma pa! Reaja com furia e ameace se vingar dele");
                }
            }
            // True tells the caller the hit was accepted.
            return true;
        }

        /// <summary>
        /// Runs only on the host, where the creature exists. It moves the agent in one branch per
        /// frame and then broadcasts state. The order is stun, then door pause, then normal AI, so
        /// a stun also suppresses door checks and targeting.
        /// </summary>
        private void Update()
        {
            // Returning here also skips the network broadcast, so clients get no updates while the
            // agent is off the NavMesh.
            if (agent == null || !agent.isOnNavMesh) return;
            // Breathing updates before the timers tick, so it reads last frame's stun and hunt
            // state.
            UpdateBreathingAudio();

            if (attackCooldown > 0f) attackCooldown -= Time.deltaTime;

            if (stunTimer > 0f)
            {
                stunTimer -= Time.deltaTime;
                // Stopping the agent each frame keeps it from continuing an old path while
                // stunned.
                agent.isStopped = true;
                UpdateAnimations(false, false);
            }
            else if (doorOpenPauseTimer > 0f)
            {
                doorOpenPauseTimer -= Time.deltaTime;
                agent.isStopped = true;
                UpdateAnimations(false, false);
            }
            else
            {
                // Check doors every 0.15s
                doorCheckTimer -= Time.deltaTime;
                // Door scanning walks every DoorLock in the scene, so it is throttled to about 6–7
                // times per second instead of every frame.
                if (doorCheckTimer <= 0f)
                {
                    doorCheckTimer = 0.15f;
                    CheckAndOpenDoors();
                }

                // Detect player targets
                PlayerControllerB targetPlayer = FindTargetPlayer();
                // No valid player is inside within range (or grudge range). All hunt and sabotage
                // progress is dropped and the creature patrols.
                if (targetPlayer == null)
                {
                    isHuntingInDarkness = false;
                    darknessGraceTimer = 0f;
                    flashlightStalkTimer = 0f;
                    PatrolDungeon();
                }
                else
                {
                    float distance = Vector3.Distance(transform.position, targetPlayer.transform.position);
                    // Darkness is decided purely by the target's flashlights. It is false outside
                    // the facility, whatever the lighting.
                    bool playerInDark = IsPlayerInDarkness(targetPlayer);

                    // Spontaneous threatening whisper when stalking nearby
                    if (distance < 22f)
                    {
                        spontaneousSpeechTimer -= Time.deltaTime;
                        if (spontaneousSpeechTimer <= 0f)
                        {
                            // After each whisper the next delay is random between 40 and 60
                            // seconds.
                            spontaneousSpeechTimer = UnityEngine.Random.Range(40f, 60f);
                            string targetSpeechName = Plugin.GetRealName(targetPlayer.playerUsername);
                            if (NemesisListener.Instance != null)
                            {
                                NemesisListener.Instance.ForceNemesisSpeak($"Voce esta espreitando {targetSpeechName} nos corredores escuros. Sussurre algo para assusta-lo ou fazelo desconfiar dos amigos");
                            }
                        }
                    }

                    Vector3 nemesisEyeLevel = transform.position + Vector3.up * 1.9f;
                    Vector3 targetEyeLevel = targetPlayer.transform.position + Vector3.up * 1.4f;
                    // Linecast from 1.9 m up on the creature to 1.4 m up on the player. Anything
                    // in the game's collider/room mask between them counts as a wall.
                    bool isBlockedByWall = Physics.Linecast(nemesisEyeLevel, targetEyeLevel, StartOfRound.Instance.collidersAndRoomMaskAndDefault);

                    // Example: a dark player at 24 m is not picked up by a new hunt, but keeps an
                    // ongoing hunt alive until beyond 26 m.
                    if (playerInDark && (distance < 22f || (isHuntingInDarkness && distance < 26f)))
                    {
                        // Darkness hunting resets the sabotage timer, since sabotage only applies
                        // to lit players.
                        isHuntingInDarkness = true;
                        flashlightStalkTimer = 0f;
                        darknessGraceTimer += Time.deltaTime;
                        // For the first 1.8 s the creature stays still and faces the player, which
                        // gives them time to react before the chase.
                        if (darknessGraceTimer >= 1.8f)
                        {
                            if (!hasPlayedChaseSound)
                            {
                                hasPlayedChaseSound = true;
                                if (stepSource != null && NemesisChaseStartClip != null)
                                {
                                    // Pitch is randomised on the shared step source, so later
                                    // footsteps keep this pitch too.
                                    stepSource.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
                                    stepSource.PlayOneShot(NemesisChaseStartClip, 0.7f);
                                    // Event 1 lets clients play the chase-start sound. The
                                    // broadcast sits inside the clip check, so it is skipped when
                                    // the clip is missing.
                                    NemesisNetwork.BroadcastSfxEvent(1);
                                }
                            }

                            agent.isStopped = false;
                            // The chase speed is 5.4 m/s, and the destination is refreshed every
                            // frame to the player's current position.
                            agent.speed = 5.4f;
                            agent.SetDestination(targetPlayer.transform.position);

                            // A kill needs three things: the player within 2 m, clear line of
                            // sight, and the 3.5 s cooldown expired.
                            if (distance < 2.0f && !isBlockedByWall && attackCooldown <= 0f)
                            {
                                attackCooldown = 3.5f;
                                if (customAnimator != null) customAnimator.SetTrigger("Attack");
                                NemesisNetwork.BroadcastSfxEvent(2); // victim clients hear the attack

                                string victimName = Plugin.GetRealName(targetPlayer.playerUsername);
                                NemesisMemory.AddSessionEvent($"Nemesis atacou e matou {victimName} na escuridao!");
                                // Knockback of 8 along the creature's facing plus 3 upward is
                                // applied to the dead body.
                                Vector3 force = transform.forward * 8f + Vector3.up * 3f;
                                // The host can kill only its own local player directly. Any other
                                // player is killed by sending their client id over the network.
                                if (targetPlayer == GameNetworkManager.Instance.localPlayerController)
                                {
                                    targetPlayer.KillPlayer(force, true, CauseOfDeath.Mauling, 1, default(Vector3));
                                }
                                else
                                {
                                    NemesisNetwork.BroadcastKillPlayer(targetPlayer.playerClientId, force);
                                }
                            }
                        }
                        else
                        {
                            // This grace-period pose stops the agent but leaves the grace timer
                            // running.
                            agent.isStopped = true;
                            // The creature only turns toward the player when it has line of sight.
                            if (!isBlockedByWall)
                            {
                                // The target is flattened to the creature's own height, so LookAt
                                // only changes yaw and the body stays upright.
                                Vector3 lookAtPos = new Vector3(targetPlayer.transform.position.x, transform.position.y, targetPlayer.transform.position.z);
                                transform.LookAt(lookAtPos);
                            }
                        }
                    }
                    else
                    {
                        isHuntingInDarkness = false;
                        darknessGraceTimer = 0f;
                        // Leaving darkness re-arms the chase-start sound for the next hunt.
                        hasPlayedChaseSound = false;

                        // SABOTAGE BEHAVIOR: Stalking player when flashlight is ON
                        bool isAimingAtUs = !playerInDark && distance < 18f && !isBlockedByWall;
                        // Example: a lit player held within 18 m for 12 s in total triggers a
                        // sabotage. Frames spent beyond 18 m subtract time again, never below 0.
                        if (!playerInDark && distance < 18f)
                        {
                            flashlightStalkTimer += Time.deltaTime;
                            if (flashlightStalkTimer >= 12.0f)
                            {
                                flashlightStalkTimer = 0f;
                                // The timer is cleared before sabotaging, so the next sabotage
                                // needs another full 12 s.
                                SabotagePlayerFlashlight(targetPlayer);
                            }
                        }
                        else
                        {
                            flashlightStalkTimer = Mathf.Max(0f, flashlightStalkTimer - Time.deltaTime);
                        }

                        // STARTLED REACT TO FLASHLIGHT: Startled retreat when player aims light right at us
                        Vector3 toNemesis = transform.position - targetPlayer.transform.position;
                        // Unit vector from the player toward the creature. It is also used below
                        // as the flee direction away from the player.
                        Vector3 directionToUs = toNemesis.normalized;
                        // A dot above 0.65 means the player's view is within roughly 49 degrees of
                        // pointing straight at the creature.
                        float dotProduct = Vector3.Dot(targetPlayer.playerEye.forward, directionToUs);
                        bool isAimedDirectlyAtUs = isAimingAtUs && dotProduct > 0.65f && !isBlockedByWall;
                        
                        // Startling needs a lit player looking at the creature with line of sight,
                        // within 11.5 m, and no retreat already running.
                        if (isAimedDirectlyAtUs && distance < 11.5f && startledRetreatTimer <= 0f)
                        {
                            startledRetreatTimer = 2.2f;
                            
                            // Dynamic sprint retreat behind cover
                            // Cross(up, directionToUs) is horizontal and perpendicular to the flee
                            // direction. With 18 m back and 7 m to a random side, the target is
                            // about 19.3 m away (sqrt(18² + 7²)) when the direction is level.
                            Vector3 sideStep = Vector3.Cross(Vector3.up, directionToUs) * (UnityEngine.Random.value > 0.5f ? 7.0f : -7.0f);
                            // The cover point is 18 m farther from the player plus 7 m to a random
                            // side. SamplePosition then snaps it to a NavMesh point within 10 m.
                            // If none is found, only the 2.2 s timer runs, toward the old
                            // destination.
                            Vector3 desiredCoverPosition = transform.position + (directionToUs * 18.0f) + sideStep;

                            NavMeshHit hitCover;
                            if (NavMesh.SamplePosition(desiredCoverPosition, out hitCover, 10.0f, NavMesh.AllAreas))
                            {
                                agent.isStopped = false;
                                agent.speed = 12.0f;
                                agent.SetDestination(hitCover.position);
                            }
                        }

                        // The retreat timer set by Hit is also counted down here, but only when
                        // this lit branch runs.
                        if (startledRetreatTimer > 0f)
                        {
                            startledRetreatTimer -= Time.deltaTime;
                            agent.isStopped = false;
                            agent.speed = 12.0f;
                        }
                        else if (distance < 10.5f && !isBlockedByWall)
                        {
                            // Normal tactical retreat when player comes too close
                            agent.isStopped = false;
                            // A slow back-off at 4.5 m/s, aiming for a NavMesh point within 8 m of
                            // a spot 10 m farther away from the player.
                            agent.speed = 4.5f;
                            Vector3 runPos = transform.position + (directionToUs * 10f);
                            NavMeshHit hit;
                            if (NavMesh.SamplePosition(runPos, out hit, 8.0f, NavMesh.AllAreas))
                            {
                                agent.SetDestination(hit.position);
                            }
                        }
                        else if (distance >= 12.5f && distance <= 17.5f && !isBlockedByWall)
                        {
                            // Optimal hunting distance: stop, turn around, and glare at player
                            agent.isStopped = true;
                            // Between 12.5 and 17.5 m with line of sight, the creature holds still
                            // and stares. Distances of 10.5–12.5 m fall through to repositioning
                            // below.
                            Vector3 lookAtPos = new Vector3(targetPlayer.transform.position.x, transform.position.y, targetPlayer.transform.position.z);
                            transform.LookAt(lookAtPos);
                        }
                        else
                        {
                            // Move to stalking distance (13-16m away)
                            agent.isStopped = false;
                            agent.speed = 6.0f; // walk while stalking

                            stalkTimer -= Time.deltaTime;
                            if (stalkTimer <= 0f)
                            {
                                // A new stalking point is chosen every 3.5 s while in this branch.
                                stalkTimer = 3.5f;
                                // Normalising the random point inside the unit circle puts it on
                                // the circle's edge. Scaling gives a point exactly 13–16 m from
                                // the player, in a random horizontal direction.
                                Vector2 circle = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(13f, 16f);
                                Vector3 stalkPos = targetPlayer.transform.position + new Vector3(circle.x, 0f, circle.y);
                                
                                NavMeshHit hit;
                                if (NavMesh.SamplePosition(stalkPos, out hit, 8.0f, NavMesh.AllAreas))
                                {
                                    NavMeshPath path = new NavMeshPath();
                                    // The path is applied only when it fully reaches the point. A
                                    // partial or failed path keeps the agent on its previous
                                    // route.
                                    if (agent.CalculatePath(hit.position, path) && path.status == NavMeshPathStatus.PathComplete)
                                    {
                                        agent.SetPath(path);
                                    }
                                }
                            }
                        }
                    }

                    // Animation driving
                    float vel = agent.isStopped ? 0f : agent.velocity.magnitude;
                    // Speeds up to 0.25 m/s count as standing still, so small jitter does not
                    // flicker the walk animation.
                    if (vel <= 0.25f)
                    {
                        UpdateAnimations(false, false);
                    }
                    else if ((isHuntingInDarkness && darknessGraceTimer >= 1.8f) || startledRetreatTimer > 0f)
                    {
                        // Running is shown while chasing after the grace period or during a
                        // startled retreat; any other movement shows walking.
                        UpdateAnimations(false, true);
                    }
                    else
                    {
                        UpdateAnimations(true, false);
                    }
                }
            }

            // Broadcast state to all clients ~10x/s, in every state (patrol, stun and door pauses too)
            netSyncTimer -= Time.deltaTime;
            // Runs at the end of every frame's branch, including stun and door pauses, so clients
            // keep receiving the stunned flag.
            if (netSyncTimer <= 0f)
            {
                netSyncTimer = 0.1f;
                // The animation flags are read back from the animator rather than from the AI's
                // own variables, so clients see exactly what the host plays. Without an animator
                // both are false.
                bool isWalking = customAnimator != null && customAnimator.GetBool("IsWalking");
                bool isRunning = customAnimator != null && customAnimator.GetBool("IsRunning");
                NemesisNetwork.BroadcastState(transform.position, transform.eulerAngles.y,
                    isWalking, isRunning, isHuntingInDarkness, stunTimer > 0f);
            }
        }

        // Pausa a respiracao quando o Nemesis cai/atordoa ou esta falando (voz tem prioridade); volta a tocar depois em loop.
        private void UpdateBreathingAudio()
        {
            // Breathing stops when the voice source is playing. With a stun or speech it is
            // paused, not stopped, so it resumes from the same point in the loop.
            if (breathingSource == null || NemesisBreathingClip == null) return;

            bool isTalking = voiceSource != null && voiceSource.isPlaying;
            if (stunTimer > 0f || isTalking)
            {
                if (breathingSource.isPlaying) breathingSource.Pause();
            }
            else
            {
                if (!breathingSource.isPlaying)
                {
                    // UnPause resumes a paused clip. If the source had been stopped instead, it is
                    // still not playing afterwards, so Play restarts it.
                    breathingSource.UnPause();
                    if (!breathingSource.isPlaying) breathingSource.Play();
                }

                if (isHuntingInDarkness && darknessGraceTimer >= 1.8f)
                {
                    // Lerp with factor deltaTime×3 eases toward the target each frame. At 60 fps
                    // that is 5% of the remaining gap per frame, about 95% of the way in one
                    // second.
                    breathingSource.pitch = Mathf.Lerp(breathingSource.pitch, 1.15f, Time.deltaTime * 3f);
                    breathingSource.volume = Mathf.Lerp(breathingSource.volume, 0.85f, Time.deltaTime * 3f);
                }
                else
                {
                    // Outside an active chase, breathing settles back to a lower pitch of 0.88 and
                    // volume 0.55, matching Start's initial volume.
                    breathingSource.pitch = Mathf.Lerp(breathingSource.pitch, 0.88f, Time.deltaTime * 3f);
                    breathingSource.volume = Mathf.Lerp(breathingSource.volume, 0.55f, Time.deltaTime * 3f);
                }
            }
        }

        // Apaga a lanterna (inclusive no cinto, itens segurados a tecla TAB) do jogador para forca-lo a entrar na caca no escuro.
        private void SabotagePlayerFlashlight(PlayerControllerB player)
        {
            // Announcements and memory entries only happen when at least one lit flashlight was
            // switched off.
            bool turnedOffAny = false;

            // Turn off every lit flashlight in the player's hierarchy and drain part of its battery.
            FlashlightItem[] allLights = player.GetComponentsInChildren<FlashlightItem>(true);
            // The search includes inactive children, so flashlights stored in slots and not
            // currently shown are found too.
            foreach (FlashlightItem flashlight in allLights)
            {
                if (flashlight != null && flashlight.isBeingUsed)
                {
                    flashlight.SwitchFlashlight(false);
                    // Each switched-off flashlight loses 0.15 charge, clamped at 0. For example,
                    // 0.1 becomes 0, not −0.05.
                    flashlight.insertedBattery.charge = Mathf.Max(0f, flashlight.insertedBattery.charge - 0.15f);
                    turnedOffAny = true;
                }
            }

            if (turnedOffAny)
            {
                // The player's username is turned into a display name through Plugin.GetRealName
                // before logging and speech.
                string name = Plugin.GetRealName(player.playerUsername);
                Plugin.Log.LogInfo($"[NEMESIS PODER] Sabotou a lanterna (inclusive no cinto TAB) de {name}!");
                NemesisMemory.AddSessionEvent($"Nemesis apagou a lanterna de {name} nas sombras.");

                if (NemesisListener.Instance != null)
                {
                    NemesisListener.Instance.ForceNemesisSpeak($"Voce acabou de apagar a lanterna de {name} usando seus poderes! Provoque-o porque ele agora esta no escuro");
                }
            }
        }

        /// <summary>
        /// Opens at most one unlocked door near the point 1.2 m in front of the creature, then
        /// pauses its movement briefly.
        /// </summary>
        private void CheckAndOpenDoors()
        {
            Vector3 checkPos = transform.position + (transform.forward * 1.2f);
            // Each call searches the whole scene for DoorLock objects, which is why Update
            // throttles how often this runs.
            DoorLock[] doors = UnityEngine.Object.FindObjectsOfType<DoorLock>();
            foreach (DoorLock door in doors)
            {
                // Locked doors are skipped, so the creature cannot get through them.
                if (door == null || door.isLocked) continue;

                float dist = Vector3.Distance(checkPos, door.transform.position);
                // The 3.2 m radius is measured from the probe point, not the body, so doors up to
                // about 4.4 m ahead can qualify.
                if (dist <= 3.2f)
                {
                    AnimatedObjectTrigger trigger = door.gameObject.GetComponent<AnimatedObjectTrigger>();
                    // The trigger may sit on the door object itself or on one of its children, so
                    // both places are checked.
                    if (trigger == null) trigger = door.GetComponentInChildren<AnimatedObjectTrigger>();
                    
                    // Only triggers whose boolValue is false are actuated; doors already in the
                    // other state are left alone.
                    if (trigger != null && !trigger.boolValue)
                    {
                        // RANGED INTERACTION: Because the vanilla Interact() method has distance checks,
                        // we call the door open RPC directly on the server!
                        door.OpenDoorAsEnemyServerRpc();
                        // The animation is triggered on the host as its local player, so the
                        // door's visible state changes as well as the server-side open.
                        trigger.TriggerAnimation(GameNetworkManager.Instance.localPlayerController);
                        
                        // Pause locomotion so character doesn't frantically pace inside wall area
                        doorOpenPauseTimer = 0.45f;
                        // Velocity is zeroed together with the 0.45 s door pause set just above,
                        // so the agent stops at once instead of sliding into the door.
                        agent.velocity = Vector3.zero;
                        // Only the first matching door is handled per scan.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Slow wandering at 2.5 m/s. Every 6 s the agent heads for a random inside AI node,
        /// snapped to the NavMesh within 5 m.
        /// </summary>
        private void PatrolDungeon()
        {
            agent.isStopped = false;
            agent.speed = 2.5f;
            
            // The walk animation follows real speed above about 0.32 m/s (squared threshold 0.1),
            // not the requested speed.
            bool walking = agent.velocity.sqrMagnitude > 0.1f;
            UpdateAnimations(walking, false);

            stalkTimer -= Time.deltaTime;
            if (stalkTimer <= 0f && RoundManager.Instance != null && RoundManager.Instance.insideAINodes.Length > 0)
            {
                stalkTimer = 6f;
                // If no NavMesh lies within 5 m of the chosen node, the current destination is
                // kept until the next 6 s roll.
                GameObject targetNode = RoundManager.Instance.insideAINodes[UnityEngine.Random.Range(0, RoundManager.Instance.insideAINodes.Length)];
                NavMeshHit hit;
                if (NavMesh.SamplePosition(targetNode.transform.position, out hit, 5f, NavMesh.AllAreas))
                {
                    agent.SetDestination(hit.position);
                }
            }
        }

        /// <summary>
        /// Update, PatrolDungeon and the state broadcast all rely on these two animator bools,
        /// IsWalking and IsRunning.
        /// </summary>
        private void UpdateAnimations(bool walking, bool running)
        {
            // Without an animator this does nothing, and the broadcast then always reports not
            // walking and not running.
            if (customAnimator == null) return;
            customAnimator.SetBool("IsWalking", walking);
            customAnimator.SetBool("IsRunning", running);
        }

        /// <summary>
        /// Returns true only for a player inside the facility with no lit FlashlightItem held, in
        /// an item slot, or anywhere in their hierarchy. The first lit one found returns false.
        /// </summary>
        private bool IsPlayerInDarkness(PlayerControllerB player)
        {
            // Players outside the facility always count as lit, so darkness hunting only happens
            // indoors.
            if (!player.isInsideFactory) return false;

            // Check if any equipped item (including TAB flashlight slot) is turned on
            FlashlightItem currentFlashlight = player.currentlyHeldObjectServer as FlashlightItem;
            if (currentFlashlight != null && currentFlashlight.isBeingUsed)
            {
                return false; // Flashlight is ON
            }

            // Check ALL items in the player's equipment slots (e.g. TAB utility slot, belt, pocket)
            if (player.ItemSlots != null)
            {
                foreach (GrabbableObject item in player.ItemSlots)
                {
                    // Empty slots are null, so the cast yields null and they are skipped.
                    FlashlightItem flashlight = item as FlashlightItem;
                    if (flashlight != null && flashlight.isBeingUsed)
                    {
                        return false; // Flashlight in utility slot is ON!
                    }
                }
            }

            // Additional direct scan for any FlashlightItem in the player's hierarchy
            FlashlightItem[] allFlashlights = player.GetComponentsInChildren<FlashlightItem>(true);
            // This last scan also catches lit flashlights that are neither held nor in a slot.
            foreach (FlashlightItem flashlight in allFlashlights)
            {
                if (flashlight != null && flashlight.isBeingUsed)
                {
                    return false; // Flashlight physically ON!
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the grudge target when one is within range, otherwise the nearest eligible
        /// player. It returns null when no one qualifies.
        /// </summary>
        private PlayerControllerB FindTargetPlayer()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return null;
            
            PlayerControllerB bestPlayer = null;
            PlayerControllerB grudgeTarget = null;
            // Only players closer than 40 m can be the nearest target, while a grudge target
            // counts out to 50 m.
            float minDistance = 40.0f;

            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                // Dead, uncontrolled or outdoor players are never targeted, including the grudge
                // target.
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) continue;

                float dist = Vector3.Distance(transform.position, p.transform.position);

                // PRIORITARIO: se houver alvo de rancor no alcance razoavel, sobrepoe todas as demais alvos (incl. lanterna/escuridao)
                if (!string.IsNullOrEmpty(grudgeTargetSteamName) && p.playerUsername == grudgeTargetSteamName && dist < 50f)
                {
                    // Example: the aggressor at 45 m and another player at 5 m. The aggressor wins
                    // even though they are outside the 40 m nearest-player range.
                    grudgeTarget = p;
                }

                if (dist < minDistance)
                {
                    minDistance = dist;
                    bestPlayer = p;
                }
            }
            // The grudge persists for this creature's lifetime, so the aggressor becomes the
            // target again whenever they come back within 50 m.
            return grudgeTarget != null ? grudgeTarget : bestPlayer;
        }
    }
}
