// Stand-in for UnityEngine.Playables: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
// The plugin only imports this namespace; one type keeps the `using` valid.
namespace UnityEngine.Playables { public enum PlayState { } }
