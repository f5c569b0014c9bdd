using UnityEngine;

namespace ShaderHelper.Apply
{
    /// <summary>
    /// A verdict's read-pass choices, values carried to its write
    /// partner.
    /// </summary>
    internal struct CarryValues
    {
        /// <summary>
        /// Read marks that a read-pass choice was recorded; a default struct means nothing is
        /// carried.
        /// </summary>
        internal bool Read, AnyTexture, ClearEmission, Particle,
            ListedNothing, MainHidden;
        internal Texture Main, Bump;
        internal Vector2 MainScale, MainOffset;
        internal string MainFrom, BumpFrom, ColorFrom, ListedColorFrom;
        internal Color Color, ListedColor;
        internal Vector4 EmissionDefault;
    }
}
