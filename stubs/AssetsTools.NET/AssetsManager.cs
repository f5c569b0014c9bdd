// Stand-in for the AssetsTools.NET bundle-reading library: only the members the offline mod scan calls,
// reading the stand-in's text bundles (stubs/UnityEngine/BundleFormat.cs).
namespace AssetsTools.NET
{
    public sealed class AssetTypeValueField { }
}

namespace AssetsTools.NET.Extra
{
    public sealed class AssetsManager { }
}
