/*
 * Stand-in for the UnityEngine.Rendering enums of UnityEngine.CoreModule, holding only those the
 * mod (and the visual stand-ins) name. Nothing renders; they are kept where they are set.
 */
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One }
}
