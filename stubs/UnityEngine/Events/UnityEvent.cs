// Stand-in for UnityEngine.Events: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System.Collections.Generic;
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public abstract partial class UnityEventBase { }
    [System.Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        [System.NonSerialized] readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveListener(UnityAction a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }
}
