// Stand-in for Unity's UnityEngine.Rendering: the one enum that PiggyBank sets.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On }
