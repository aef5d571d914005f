// Stand-in for UnityEngine Animation, AnimationClip, AnimationState, Animator: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum AnimationCullingType { AlwaysAnimate = 0 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public partial class RuntimeAnimatorController : Object { }

    // Records curves; Transform curves (localPosition/localRotation/localScale .x/.y/.z/.w) are played by Animation.
    public sealed partial class AnimationClip : Object
    {
        internal sealed class Track { public string path; public AnimationCurve[] c = new AnimationCurve[10]; } // px py pz rx ry rz rw sx sy sz
        internal readonly List<Track> tracks = new List<Track>();
        internal readonly Dictionary<(string, Type, string), AnimationCurve> curves = new Dictionary<(string, Type, string), AnimationCurve>();
        float m_length;
        public AnimationClip() { name = ""; }
        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public float length => m_length;
        static int Slot(string p)
        {
            if (p.StartsWith("m_")) p = char.ToLowerInvariant(p[2]) + p.Substring(3);
            int dot = p.LastIndexOf('.'); if (dot < 0 || dot + 2 != p.Length) return -1;
            string g = p.Substring(0, dot); char x = p[dot + 1];
            int b = g == "localPosition" ? 0 : g == "localRotation" ? 3 : g == "localScale" ? 7 : -1;
            int i = "xyzw".IndexOf(x);
            return b < 0 || i < 0 || (b != 3 && i == 3) ? -1 : b + i;
        }
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            var key = (relativePath ?? "", type, propertyName);
            if (curve == null) curves.Remove(key); else curves[key] = curve;
            int slot = type == typeof(Transform) ? Slot(propertyName) : -1;
            if (slot >= 0)
            {
                var t = tracks.FirstOrDefault(k => k.path == key.Item1);
                if (t == null) tracks.Add(t = new Track { path = key.Item1 });
                t.c[slot] = curve;
            }
            m_length = 0; foreach (var c in curves.Values) if (c.length > 0) m_length = Math.Max(m_length, c[c.length - 1].time);
        }
        // Flips rotation keys into the hemisphere of the key before, so the rotation takes the short way.
        public void EnsureQuaternionContinuity()
        {
            foreach (var t in tracks)
            {
                if (t.c[3] == null || t.c[4] == null || t.c[5] == null || t.c[6] == null) continue;
                var k = new Keyframe[4][]; for (int i = 0; i < 4; i++) k[i] = t.c[3 + i].keys;
                int n = k[0].Length; if (k.Any(a => a.Length != n)) continue;
                for (int j = 1; j < n; j++)
                {
                    float dot = 0; for (int i = 0; i < 4; i++) dot += k[i][j].value * k[i][j - 1].value;
                    if (dot < 0) for (int i = 0; i < 4; i++) { var f = k[i][j]; f.value = -f.value; f.inTangent = -f.inTangent; f.outTangent = -f.outTangent; k[i][j] = f; }
                }
                for (int i = 0; i < 4; i++) t.c[3 + i].keys = k[i];
            }
        }
    }

    [Serializable]
    public sealed partial class AnimationState : TrackedReference
    {
        // Playback values are not copied with the Animation: a copy's states start fresh, as in Unity.
        [NonSerialized] internal float fadeTarget = -1f, fadeRate;
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public WrapMode wrapMode { get; set; }
        [field: NonSerialized] public bool enabled { get; set; }
        [field: NonSerialized] public float weight { get; set; }
        [field: NonSerialized] public float time { get; set; }
        [field: NonSerialized] public float speed { get; set; } = 1f;
        [field: NonSerialized] public int layer { get; set; }
        public float length => clip != null ? clip.length : 0f;
    }

    // Legacy animation: states by name; Play/CrossFade/Blend/Stop set their enabled/weight/time, Update
    // advances the playing states' time and applies their Transform curves to the bones, Sample applies them now.
    public sealed partial class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        [NonSerialized] Dictionary<string, Transform> bound;
        public WrapMode wrapMode { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToList().GetEnumerator();
        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            var s = this[newName];
            if (s == null) states.Add(s = new AnimationState { name = newName });
            s.clip = clip; s.wrapMode = clip.wrapMode; s.time = 0; s.speed = 1;
        }
        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.enabled; }
        public bool Play(string name) => Play(name, PlayMode.StopSameLayer);
        public bool Play(string name, PlayMode mode)
        {
            var s = this[name]; if (s == null) return false;
            foreach (var o in states) if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) StopState(o);
            s.enabled = true; s.weight = 1; s.fadeTarget = -1; return true;
        }
        public void CrossFade(string name, float fadeLength) => CrossFade(name, fadeLength, PlayMode.StopSameLayer);
        public void CrossFade(string name, float fadeLength, PlayMode mode)
        {
            var s = this[name]; if (s == null) return;
            if (fadeLength <= 0) { Play(name, mode); return; }
            foreach (var o in states) if (o != s && o.enabled && (mode == PlayMode.StopAll || o.layer == s.layer)) Fade(o, 0, fadeLength);
            if (!s.enabled) { s.enabled = true; s.weight = 0; }
            Fade(s, 1, fadeLength);
        }
        static void Fade(AnimationState s, float target, float length) { s.fadeTarget = target; s.fadeRate = Math.Abs(target - s.weight) / length; if (s.fadeRate == 0) s.fadeRate = 1f / length; }
        static void StopState(AnimationState s) { s.enabled = false; s.weight = 0; s.time = 0; s.fadeTarget = -1; }
        public void Stop() { foreach (var s in states) StopState(s); }

        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (var s in states.ToList())
            {
                if (!s.enabled) continue;
                if (s.fadeTarget >= 0)
                {
                    s.weight = Mathf.MoveTowards(s.weight, s.fadeTarget, s.fadeRate * dt);
                    if (s.weight == s.fadeTarget) { if (s.fadeTarget == 0) { StopState(s); continue; } s.fadeTarget = -1; }
                }
                s.time += dt * s.speed;
                var wm = Mode(s);
                if ((wm == WrapMode.Once || wm == WrapMode.Default) && s.length > 0 && (s.speed >= 0 ? s.time >= s.length : s.time <= 0))
                { Apply(s, s.speed >= 0 ? s.length : 0); StopState(s); }
                else if (wm == WrapMode.ClampForever) s.time = Mathf.Clamp(s.time, 0, s.length);
            }
            Sample();
        }
        WrapMode Mode(AnimationState s) => s.wrapMode != WrapMode.Default ? s.wrapMode : wrapMode;
        float Local(AnimationState s)
        {
            float len = s.length, t = s.time; if (len <= 0) return 0;
            switch (Mode(s))
            {
                case WrapMode.Loop: t %= len; return t < 0 ? t + len : t;
                case WrapMode.PingPong: { float p = ((t % (2 * len)) + 2 * len) % (2 * len); return p <= len ? p : 2 * len - p; }
                default: return Mathf.Clamp(t, 0, len);
            }
        }
        Transform Bone(string path)
        {
            if (bound == null) bound = new Dictionary<string, Transform>();
            if (bound.TryGetValue(path, out var t) && t != null) return t;
            return bound[path] = path.Length == 0 ? transform : transform.Find(path);
        }
        // Applies the enabled states' Transform curves at their current times, blended by weight.
        public void Sample()
        {
            var acc = new Dictionary<Transform, float[]>(); // 10 weighted sums + 3 group weights
            // Layers play no part in this blend: every enabled state with a weight above zero is
            // averaged by its weight, unlike Unity, which gives weight to higher layers first and
            // leaves lower layers only what remains.
            foreach (var s in states) if (s.enabled && s.weight > 0 && s.clip != null) Accumulate(s, Local(s), s.weight, acc);
            foreach (var kv in acc) Write(kv.Key, kv.Value);
        }
        void Apply(AnimationState s, float t) { var acc = new Dictionary<Transform, float[]>(); Accumulate(s, t, 1, acc); foreach (var kv in acc) Write(kv.Key, kv.Value); }
        void Accumulate(AnimationState s, float t, float w, Dictionary<Transform, float[]> acc)
        {
            foreach (var track in s.clip.tracks)
            {
                var tr = Bone(track.path); if (tr == null) continue;
                if (!acc.TryGetValue(tr, out var a)) acc[tr] = a = new float[13];
                Vector3 p = tr.localPosition, sc = tr.localScale; Quaternion q = tr.localRotation;
                float[] v = { p.x, p.y, p.z, q.x, q.y, q.z, q.w, sc.x, sc.y, sc.z };
                bool[] g = new bool[3];
                for (int i = 0; i < 10; i++) if (track.c[i] != null) { v[i] = track.c[i].Evaluate(t); g[i < 3 ? 0 : i < 7 ? 1 : 2] = true; }
                if (g[1])
                {
                    float dot = a[3] * v[3] + a[4] * v[4] + a[5] * v[5] + a[6] * v[6];
                    if (dot < 0) for (int i = 3; i < 7; i++) v[i] = -v[i];
                }
                for (int gi = 0; gi < 3; gi++)
                {
                    if (!g[gi]) continue;
                    int from = gi == 0 ? 0 : gi == 1 ? 3 : 7, to = gi == 0 ? 3 : gi == 1 ? 7 : 10;
                    for (int i = from; i < to; i++) a[i] += v[i] * w;
                    a[10 + gi] += w;
                }
            }
        }
        static void Write(Transform tr, float[] a)
        {
            if (a[10] > 0) tr.localPosition = new Vector3(a[0], a[1], a[2]) / a[10];
            if (a[11] > 0) { var q = new Quaternion(a[3], a[4], a[5], a[6]); float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w); if (m > 1e-6f) tr.localRotation = new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m); }
            if (a[12] > 0) tr.localScale = new Vector3(a[7], a[8], a[9]) / a[12];
        }
    }

    // Data only: the plugin turns the game's Animator off and drives its bones with Animation.
    public partial class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}
