/*
 * Gives every test in the "host" collection one shared host with ShaderHelper loaded, run one test
 * at a time; Material finds a loaded material by exact name and throws if none matches.
 */
using System.Linq;
using Host.Tests;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShaderHelper.Tests
{
    public sealed class HostFixture : PluginHostFixture
    {
        public HostFixture() : base("ShaderHelper") { }

        public static Material Material(string name) =>
            Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == name);
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
