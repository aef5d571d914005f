// Stand-in for UnityEngine.Time, Coroutine and the yield instructions: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        static double t, ut;
        public static float time => (float)t;
        public static float fixedTime => (float)t;
        public static float unscaledTime => (float)ut;
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        // One frame of the stand-in's loop: the frame is one fixed step long.
        internal static void Advance(float dt)
        {
            frameCount++;
            ut += dt;
            deltaTime = dt * timeScale; t += deltaTime;
        }
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal bool done;
        internal Coroutine() { }
    }
}
