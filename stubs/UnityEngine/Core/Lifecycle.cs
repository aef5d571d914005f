// Stand-in for the Unity player's message dispatch and coroutine scheduler: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }

    // Unity messages: found by reflection (any visibility, declared on the type or a base), cached per type.
    internal static class Lifecycle
    {
        static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();
        static readonly string[] names = Enum.GetNames(typeof(Msg));
        static readonly HashSet<Type> stops = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(object) };

        internal static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && !stops.Contains(t); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }
        static MethodInfo[] Of(Type t)
        {
            if (!cache.TryGetValue(t, out var ms)) cache[t] = ms = names.Select(n => Find(t, n)).ToArray();
            return ms;
        }

        internal static object Call(Object target, MethodInfo m)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e, target, m.Name); }
            catch (Exception e) { Report(e, target, m.Name); }
            return null;
        }
        internal static object Send(Object target, Msg msg) { var m = Of(target.GetType())[(int)msg]; return m == null ? null : Call(target, m); }
        internal static object Send(Object target, string msg) { var m = Find(target.GetType(), msg); return m == null ? null : Call(target, m); }

        // Like Unity: the exception is logged and the loop goes on.
        internal static void Report(Exception e, object target, string where)
        {
            // Only the first four stack lines that are not reflection frames are kept, and the
            // record goes to StandIn.Log. Unity's exception log keeps the whole trace.
            var stack = (e.StackTrace ?? "").Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0 && !l.Contains("System.Reflection.") && !l.Contains("InvokeStub_")).Take(4);
            StandIn.Log.Write("EXCEPTION " + e.GetType().FullName + ": " + e.Message + " (in " + target?.GetType().FullName + "." + where + ")"
                + string.Concat(stack.Select(l => "\n  " + l.Trim())));
        }

        // Brings one component's Awake/OnEnable/OnDisable state in line with its object.
        internal static void Refresh(Component c)
        {
            var g = c.go;
            if (c.destroyed || g == null) return;
            if (!c.awoken && g.live && !c.dying) { c.awoken = true; Send(c, Msg.Awake); }
            bool on = g.live && c.awoken && !c.dying && !c.destroyed && c.EnabledSelf;
            if (on != c.onState) { c.onState = on; Send(c, on ? Msg.OnEnable : Msg.OnDisable); }
            if (!g.live && c is MonoBehaviour mb) Coroutines.StopAll(mb);
        }

        // After a change of activeSelf, parent, prefab flag or destruction: (de)activates the subtree whose liveness changed.
        internal static void RefreshTree(GameObject g)
        {
            bool was = g.live;
            g.live = g.ComputeLive();
            if (was == g.live) return;
            foreach (var c in g.components.ToArray()) Refresh(c);
            foreach (var ch in g.tr.children.ToArray()) if (ch.go.tr.parent == g.tr) RefreshTree(ch.go);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed || c.dying) return;
            c.dying = true;
            Refresh(c);
            if (c.awoken) Send(c, Msg.OnDestroy);
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            c.go.components.Remove(c);
            c.destroyed = true;
        }

        internal static void DestroyGameObject(GameObject g)
        {
            if (g.destroyed || g.dying) return;
            var tree = new List<GameObject>();
            void Collect(GameObject x) { tree.Add(x); foreach (var ch in x.tr.children.ToArray()) Collect(ch.go); }
            Collect(g);
            g.dying = true;
            RefreshTreeForced(g); // OnDisable down the tree
            foreach (var x in tree) { x.dying = true; x.live = false; }
            foreach (var x in tree)
                foreach (var c in x.components.ToArray())
                {
                    if (c.destroyed) continue;
                    if (c.awoken) Send(c, Msg.OnDestroy);
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            foreach (var x in tree) { foreach (var c in x.components) c.destroyed = true; x.components.Clear(); x.components.Add(x.tr); x.destroyed = true; }
            var p = g.tr.parent;
            if (p is object) { p.children.Remove(g.tr); g.tr.parentRaw = null; }
        }
        static void RefreshTreeForced(GameObject g)
        {
            g.live = g.ComputeLive();
            foreach (var c in g.components.ToArray()) Refresh(c);
            foreach (var ch in g.tr.children.ToArray()) RefreshTreeForced(ch.go);
        }

        // ---- frame phases ---------------------------------------------------------------------------
        static IEnumerable<Component> LiveComponents()
        {
            foreach (var g in GameObject.all.ToArray())
                if (g.live) foreach (var c in g.components.ToArray()) yield return c;
        }
        internal static void RunStarts()
        {
            foreach (var c in LiveComponents())
            {
                if (!c.onState || c.started || c.destroyed || !c.go.live) continue;
                c.started = true;
                if (Send(c, Msg.Start) is IEnumerator e && c is MonoBehaviour mb && mb.go.live && !mb.destroyed) Coroutines.Start(mb, e);
            }
        }
        internal static void Phase(Msg msg)
        {
            foreach (var c in LiveComponents())
            {
                var m = Of(c.GetType())[(int)msg];
                if (m != null && c.onState && c.started && !c.destroyed && c.go.live) Call(c, m);
            }
        }
    }

    internal enum CoPhase { Fixed, Update, EndOfFrame }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Advance(co);
            if (!co.done) running.Add(co);
            return co;
        }
        static void Advance(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Lifecycle.Report(e, co.owner, "coroutine"); co.done = true; return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = cur; co.frame = Time.frameCount;
                return;
            }
            co.done = true;
        }
        static bool Ready(Coroutine co, CoPhase p)
        {
            switch (co.wait)
            {
                case WaitForFixedUpdate _: return p == CoPhase.Fixed;
                case WaitForEndOfFrame _: return p == CoPhase.EndOfFrame;
                case Coroutine other: return p == CoPhase.Update && other.done;
                // Any yielded value that is not one of the cases above and not an IEnumerator
                // resumes on the Update pass of the next frame, whatever its type. A timed wait
                // that is not an IEnumerator therefore does not wait out its time here, unlike
                // Unity's WaitForSeconds.
                default: return p == CoPhase.Update && Time.frameCount > co.frame;
            }
        }
        internal static void Resume(CoPhase p)
        {
            if (running.Count == 0) return;
            foreach (var co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.live) { co.done = true; continue; }
                if (Ready(co, p)) Advance(co);
            }
            running.RemoveAll(c => c.done);
        }
        internal static void StopAll(MonoBehaviour owner) { foreach (var co in running) if (co.owner == (object)owner) co.done = true; }
    }
}
