using System;

namespace ShaderHelper.Facts
{
    // Which renderer kinds carry a material this session: flags (None=0,
    // Mesh=1, Particle=2, Other=4).
    [Flags]
    internal enum RendererKind
    {
        /// <summary>
        /// Flags, so a material carried by both mesh and particle renderers is Mesh | Particle,
        /// which is 3.
        /// </summary>
        None = 0, Mesh = 1, Particle = 2, Other = 4
    }
}
