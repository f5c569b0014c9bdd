/*
 * Flag bits that combine, e.g. Mesh | Particle = 3; None is zero.
 */
using System;

namespace ShaderHelper.Facts
{
    [Flags]
    internal enum RendererKind
    {
        None = 0,
        Mesh = 1,
        Particle = 2,
        Other = 4
    }
}
