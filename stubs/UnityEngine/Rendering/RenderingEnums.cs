// Stand-in for UnityEngine.Rendering enums: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { LessEqual = 4, Always = 8 }
    public enum CullMode { Off = 0 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
