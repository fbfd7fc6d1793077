// Stand-in for the Unity engine's components: physics, navigation, animation, audio, lights,
// materials, asset bundles and the file loading of UnityWebRequest. Plain behaviour, enough for
// the plug-in's code to really run; every sound that starts is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NAudio.Wave;

namespace UnityEngine
{
    #region Physics
    public class Collider : Component { }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; }
        public float height { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public static class Physics
    {
        /// <summary>True when the segment crosses a box collider on a layer in the mask (boxes are axis-aligned).</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            // Capsule and other colliders are never tested, whereas Unity's Linecast hits any
            // collider on a masked layer.
            foreach (BoxCollider box in World.Live<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Vector3 c = box.transform.position + box.center, h = box.size * 0.5f;
                if (SegmentHitsBox(start, end, c - h, c + h)) return true;
            }
            return false;
        }

        private static bool SegmentHitsBox(Vector3 a, Vector3 b, Vector3 min, Vector3 max)
        {
            float enter = 0f, exit = 1f;
            float[] from = { a.x, a.y, a.z }, delta = { b.x - a.x, b.y - a.y, b.z - a.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(delta[i]) < 1e-7f)
                {
                    if (from[i] < lo[i] || from[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - from[i]) / delta[i], t2 = (hi[i] - from[i]) / delta[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
                if (enter > exit) return false;
            }
            return true;
        }
    }
    #endregion

    #region Animation
    public enum HumanBodyBones { Hips = 0, Head = 10 }

    public sealed class Animator : Behaviour
    {
        private Dictionary<string, bool> bools = new Dictionary<string, bool>();
        internal Dictionary<string, int> triggers = new Dictionary<string, int>();
        // Animation events the bundle declares: while the bool is true, the function is sent every interval.
        internal List<(string parameter, string function, int argument, float interval)> events = new List<(string, string, int, float)>();
        private Dictionary<string, float> eventClocks = new Dictionary<string, float>();

        public bool applyRootMotion { get; set; }
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) => triggers[name] = triggers.TryGetValue(name, out int n) ? n + 1 : 1;
        internal IEnumerable<string> TrueBools => bools.Where(b => b.Value).Select(b => b.Key);

        /// <summary>
        /// Finds a child named after the bone; Unity instead reads the bone from the humanoid
        /// avatar's mapping.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.gameObject.name == bone.ToString());

        internal void FireEvents(float dt)
        {
            foreach (var e in events)
            {
                string key = e.parameter + e.function;
                float clock = GetBool(e.parameter) ? (eventClocks.TryGetValue(key, out float c) ? c : 0f) + dt : 0f;
                if (clock >= e.interval)
                {
                    clock -= e.interval;
                    World.SendMessage(gameObject, e.function, e.argument);
                }
                eventClocks[key] = clock;
            }
        }

        internal override Component Copy()
        {
            Animator copy = (Animator)base.Copy();
            copy.bools = new Dictionary<string, bool>(bools);
            copy.triggers = new Dictionary<string, int>();
            copy.eventClocks = new Dictionary<string, float>();
            return copy;
        }
    }
    #endregion

    #region Audio
    public enum AudioType { UNKNOWN = 0, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioReverbPreset { Off, Cave = 8, Mountains = 22 }

    public sealed class AudioClip : Object
    {
        internal float[] data = new float[0];
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)data.Length / channels / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] samples, int offsetSamples)
        {
            Array.Copy(samples, 0, data, offsetSamples, Math.Min(samples.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing, paused;
        private float clipEnd, pausedLeft, oneShotEnd;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }

        // Lasts the clip's length over the pitch (a looping clip until paused), one-shots included.
        public bool isPlaying => (playing && !paused && (loop || Time.time < clipEnd)) || Time.time < oneShotEnd;
        internal bool isPaused => paused;

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            paused = false;
            clipEnd = Time.time + Duration(clip);
            Report(clip, volume);
        }

        public void Pause()
        {
            if (!playing || paused) return;
            paused = true;
            pausedLeft = clipEnd - Time.time;
        }

        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            clipEnd = Time.time + pausedLeft;
        }

        public void PlayOneShot(AudioClip oneShot) => PlayOneShot(oneShot, 1f);

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot == null) return;
            oneShotEnd = Math.Max(oneShotEnd, Time.time + Duration(oneShot));
            Report(oneShot, volume * volumeScale);
        }

        private float Duration(AudioClip c) => c.length / Math.Max(0.01f, Math.Abs(pitch));

        private void Report(AudioClip c, float vol)
        {
            var filters = new List<string>();
            if (GetComponent<AudioReverbFilter>() is AudioReverbFilter r) filters.Add("reverb " + r.reverbPreset);
            if (GetComponent<AudioDistortionFilter>() is AudioDistortionFilter d) filters.Add("distorcao " + d.distortionLevel.ToString(CultureInfo.InvariantCulture));
            if (GetComponent<AudioEchoFilter>() is AudioEchoFilter e) filters.Add("eco " + e.delay.ToString(CultureInfo.InvariantCulture) + " ms");
            string extra = filters.Count > 0 ? " [" + string.Join(", ", filters) + "]" : "";
            World.Print(string.Format(CultureInfo.InvariantCulture, "[SOM] {0}: {1} ({2:F1} s) volume {3:F2} pitch {4:F2}{5}{6}",
                gameObject.name, c.name, c.length, vol, pitch, loop && c == clip ? " em loop" : "", extra));
        }
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; }
    }

    public sealed class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; }
        public float decayRatio { get; set; }
        public float wetMix { get; set; }
    }
    #endregion

    #region Lights and materials
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public LightShadows shadows { get; set; }
    }

    public class Texture : Object { }

    public sealed class Shader : Object
    {
        // The game's render pipeline has its lit shader; nothing else is found.
        public static Shader Find(string name) => name == "HDRP/Lit" ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal readonly List<string> keywords = new List<string>();

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f);

        public Material(string name) { this.name = name; }
        /// <summary>
        /// Only shader, texture and colour are copied; Unity's copy constructor also copies the
        /// properties and keywords set on the source.
        /// </summary>
        public Material(Material source) : this(source.name)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
        }

        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Renderer : Component
    {
        internal List<Material> sharedMaterials = new List<Material>();
        private Material[] instances;

        public bool enabled { get; set; } = true;

        // Like Unity, the first read makes this renderer's own copies of the shared materials.
        public Material[] materials => instances ??= sharedMaterials.Select(m => new Material(m) { name = m.name + " (Instance)" }).ToArray();

        internal override Component Copy()
        {
            Renderer copy = (Renderer)base.Copy();
            copy.instances = null;
            return copy;
        }
    }
    #endregion

    #region Asset bundles
    /// <summary>
    /// Reads a placeholder bundle in this stand-in's own text format: `prefab NAME` (with an
    /// Animator), `bone NAME X Y Z`, `renderer MATERIAL...`, `event BOOL FUNCTION INT SECONDS`,
    /// and `clip NAME SECONDS` for a silent clip.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject prefab = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string[] w = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 2 || w[0].StartsWith("#")) continue;
                Func<int, float> num = i => float.Parse(w[i], CultureInfo.InvariantCulture);
                switch (w[0])
                {
                    case "prefab":
                        prefab = new GameObject(w[1], false);
                        prefab.Attach(new Animator());
                        bundle.assets[w[1]] = prefab;
                        break;
                    case "bone":
                        GameObject bone = new GameObject(w[1], false);
                        bone.transform.SetParent(prefab.transform);
                        bone.transform.localPosition = new Vector3(num(2), num(3), num(4));
                        break;
                    case "renderer":
                        prefab.Attach(new Renderer { sharedMaterials = w.Skip(1).Select(m => new Material(m)).ToList() });
                        break;
                    case "event":
                        prefab.GetComponent<Animator>().events.Add((w[1], w[2], int.Parse(w[3]), num(4)));
                        break;
                    case "clip":
                        bundle.assets[w[1]] = AudioClip.Create(w[1], (int)(num(2) * 8000), 1, 8000, false);
                        break;
                    default:
                        return null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object asset) ? asset as T : null;
    }
    #endregion
}

namespace UnityEngine.AI
{
    #region Navigation
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public sealed class NavMeshPath
    {
        internal Vector3 end;
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>While the level is loaded, the floor y = 0 is walkable everywhere; otherwise nothing is.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return World.LevelLoaded && Math.Abs(sourcePosition.y) <= maxDistance;
        }
    }

    /// <summary>Walks straight to its destination at its speed, faces where it goes and stops at the stopping distance.</summary>
    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3 destination, currentVelocity;
        private bool hasDestination, halted;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; }
        public float acceleration { get; set; }
        public float stoppingDistance { get; set; }
        public float radius { get; set; }
        public float height { get; set; }
        public float baseOffset { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public bool isStopped { get; set; }
        public bool isOnNavMesh => World.LevelLoaded && Math.Abs(transform.position.y) < 0.01f;

        // Setting a zero velocity halts the agent for the current frame.
        public Vector3 velocity
        {
            get => currentVelocity;
            set
            {
                currentVelocity = value;
                halted = value.sqrMagnitude < 1e-8f;
            }
        }

        /// <summary>
        /// Always accepts the target, even when the agent is off the navigation mesh, where Unity's
        /// agent refuses and returns false.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            destination = new Vector3(target.x, 0f, target.z);
            hasDestination = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            // Any target gives a complete path here; Unity's CalculatePath reports partial or
            // invalid paths and can return false.
            path.end = targetPosition;
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public bool SetPath(NavMeshPath path) => path.status == NavMeshPathStatus.PathComplete && SetDestination(path.end);

        internal void Move(float dt)
        {
            Vector3 toTarget = destination - transform.position;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            if (halted || isStopped || !hasDestination || distance <= stoppingDistance)
            {
                halted = false;
                currentVelocity = Vector3.zero;
                return;
            }
            Vector3 direction = toTarget / distance;
            transform.position += direction * Math.Min(speed * dt, distance - stoppingDistance);
            // Turning and top speed are instant; Unity's agent limits turning by angularSpeed and
            // builds up speed by acceleration, both ignored in this stub.
            transform.rotation = Quaternion.LookRotation(direction);
            currentVelocity = direction * speed;
        }
    }
    #endregion
}

namespace UnityEngine.Networking
{
    #region Web requests (files only)
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>Loads a 16-bit PCM WAV from a file:// address into an audio clip.</summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string url;
        internal AudioClip clip;

        internal UnityWebRequest(string url) { this.url = url; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                using (var reader = new WaveFileReader(new Uri(url).LocalPath))
                {
                    ISampleProvider samples = reader.ToSampleProvider();
                    var data = new float[reader.SampleCount * reader.WaveFormat.Channels];
                    int read = samples.Read(data, 0, data.Length);
                    clip = AudioClip.Create(Path.GetFileNameWithoutExtension(url), read / reader.WaveFormat.Channels, reader.WaveFormat.Channels, reader.WaveFormat.SampleRate, false);
                    clip.SetData(data, 0);
                }
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = ex is IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = ex.Message;
            }
            // The operation is already done because the file was read within this call; Unity's
            // request finishes over later frames.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored and every file is decoded as WAV, whereas Unity uses it to pick the
        /// decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
    #endregion
}
