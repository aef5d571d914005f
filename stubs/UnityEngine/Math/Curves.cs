// Stand-in for UnityEngine (Keyframe, AnimationCurve, WrapMode, Gradient, GradientColorKey, GradientAlphaKey, GradientMode): not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's WrapMode, this enum has no Clamp member, which Unity defines with the same
    /// value as Once.
    /// </summary>
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum GradientMode { Blend = 0, Fixed = 1 }

    [Serializable]
    public partial struct Keyframe
    {
        float m_Time, m_Value, m_InTangent, m_OutTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent; }
        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    [Serializable]
    public partial class AnimationCurve : IEquatable<AnimationCurve>
    {
        Keyframe[] m_Keys;
        public AnimationCurve() { m_Keys = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set { var k = value == null ? new Keyframe[0] : (Keyframe[])value.Clone(); Array.Sort(k, (p, q) => p.time.CompareTo(q.time)); m_Keys = k; }
        }
        public int length => m_Keys.Length;
        public Keyframe this[int i] => m_Keys[i];

        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            float t0 = m_Keys[0].time, t1 = m_Keys[n - 1].time, len = t1 - t0;
            if (time < t0) time = Wrap(preWrapMode, time, t0, len);
            else if (time > t1) time = Wrap(postWrapMode, time, t0, len);
            if (time <= t0) return m_Keys[0].value;
            if (time >= t1) return m_Keys[n - 1].value;
            int i = 0; while (i < n - 2 && time > m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value; // stepped
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            // Each segment is always a plain cubic Hermite built from the two tangents, unlike
            // Unity, which bends a segment as a weighted curve when a key's tangent weights are in
            // use.
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * m1;
        }
        static float Wrap(WrapMode m, float time, float start, float len)
        {
            if (len <= 0f) return start;
            if (m == WrapMode.Loop) return start + Mathf.Repeat(time - start, len);
            if (m == WrapMode.PingPong) return start + Mathf.PingPong(time - start, len);
            return time; // Clamp/Once/ClampForever/Default: clamped by the caller
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tan = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tan), new Keyframe(timeEnd, valueEnd, tan, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public bool Equals(AnimationCurve o)
        {
            if (o is null) return false; if (ReferenceEquals(this, o)) return true;
            if (o.m_Keys.Length != m_Keys.Length || o.preWrapMode != preWrapMode || o.postWrapMode != postWrapMode) return false;
            for (int i = 0; i < m_Keys.Length; i++) if (!m_Keys[i].Equals(o.m_Keys[i])) return false;
            return true;
        }
        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);
        public override int GetHashCode() => m_Keys.Length;
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient : IEquatable<Gradient>
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Color.Clone();
            set { var k = (GradientColorKey[])(value ?? new GradientColorKey[0]).Clone(); Array.Sort(k, (p, q) => p.time.CompareTo(q.time)); m_Color = k; }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alpha.Clone();
            set { var k = (GradientAlphaKey[])(value ?? new GradientAlphaKey[0]).Clone(); Array.Sort(k, (p, q) => p.time.CompareTo(q.time)); m_Alpha = k; }
        }
        /// <summary>
        /// Any number of keys is accepted in this stub, unlike Unity's Gradient, which holds at
        /// most eight color keys and eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = Color.white;
            int n = m_Color.Length;
            if (n > 0)
            {
                int i = 0; while (i < n && m_Color[i].time < time) i++;
                if (i == 0) c = m_Color[0].color;
                else if (i == n) c = m_Color[n - 1].color;
                else if (mode == GradientMode.Fixed) c = m_Color[i].color;
                else { var a = m_Color[i - 1]; var b = m_Color[i]; c = Color.LerpUnclamped(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f); }
            }
            float alpha = 1f; int m = m_Alpha.Length;
            if (m > 0)
            {
                int i = 0; while (i < m && m_Alpha[i].time < time) i++;
                if (i == 0) alpha = m_Alpha[0].alpha;
                else if (i == m) alpha = m_Alpha[m - 1].alpha;
                else if (mode == GradientMode.Fixed) alpha = m_Alpha[i].alpha;
                else { var a = m_Alpha[i - 1]; var b = m_Alpha[i]; alpha = a.alpha + (b.alpha - a.alpha) * (b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f); }
            }
            c.a = alpha;
            return c;
        }

        public bool Equals(Gradient o)
        {
            if (o is null) return false; if (ReferenceEquals(this, o)) return true;
            if (mode != o.mode || m_Color.Length != o.m_Color.Length || m_Alpha.Length != o.m_Alpha.Length) return false;
            for (int i = 0; i < m_Color.Length; i++) if (!m_Color[i].Equals(o.m_Color[i])) return false;
            for (int i = 0; i < m_Alpha.Length; i++) if (!m_Alpha[i].Equals(o.m_Alpha[i])) return false;
            return true;
        }
        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => m_Color.Length ^ (m_Alpha.Length << 4);
    }
}
