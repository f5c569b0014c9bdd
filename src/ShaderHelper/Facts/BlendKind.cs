/*
 * Six blend kinds; Unread comes first, so it is the default zero value.
 */
namespace ShaderHelper.Facts
{
    internal enum BlendKind
    {
        Unread,
        AlphaBlend,
        Premultiplied,
        Additive,
        Opaque,
        Other
    }
}
