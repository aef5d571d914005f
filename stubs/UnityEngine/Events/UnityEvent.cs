// Stand-in for UnityEngine.Events: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
namespace UnityEngine.Events
{
    // Nothing adds listeners in this build, so Invoke has none to call.
    [System.Serializable]
    public partial class UnityEvent
    {
        public void Invoke() { }
    }
}
