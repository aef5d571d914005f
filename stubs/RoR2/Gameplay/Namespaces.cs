// Stand-in for namespaces the plugin imports but uses no type from (RoR2.Orbs, RoR2.Navigation, ...): not the real RoR2; written for the TobiramaSenju plugin's host example.
// Each holds one internal marker (named for helper F, so another owner's marker cannot clash) so that `using` compiles.
namespace RoR2.Orbs { internal static class GameplayNamespaceMarkerF { } }
namespace RoR2.Navigation { internal static class GameplayNamespaceMarkerF { } }
namespace RoR2.Audio { internal static class GameplayNamespaceMarkerF { } }
namespace RoR2.Networking { internal static class GameplayNamespaceMarkerF { } }
