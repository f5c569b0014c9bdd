using UnityEngine;

namespace ShaderHelper.Apply
{
    /// <summary>Values read from a material before a shader swap, to be carried onto it after.</summary>
    internal struct CarryValues
    {
        /// <summary>
        /// Write passes default for verdicts that keep the shader name. That leaves Read false and
        /// both textures null.
        /// </summary>
        internal bool Read;
        internal bool AnyTexture;
        internal bool OnlyNormal;
        internal bool ClearEmission;
        internal bool Particle;
        internal bool ListedNothing;
        internal bool MainHidden;
        internal Texture Main;
        internal Texture Bump;
        internal Vector2 MainScale;
        internal Vector2 MainOffset;
        internal string MainFrom;
        internal string BumpFrom;
        internal string ColorFrom;
        internal string ListedColorFrom;
        internal Color Color;
        internal Color ListedColor;
        internal Vector4 EmissionDefault;
    }
}
