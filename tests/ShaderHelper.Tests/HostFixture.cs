using System.Linq;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShaderHelper.Tests
{
    /// <summary>One host session for the whole run: Harmony patches and the engine's registry are process-wide.</summary>
    public sealed class HostFixture : System.IDisposable
    {
        public HostFixture()
        {
            Session = HostSession.Start("ShaderHelper", echo: false);
            StartOutput = Session.TakeOutput();
        }

        public HostSession Session { get; }

        public void Dispose() => Session.End();

        /// <summary>What the plugin printed from its Awake through the world load.</summary>
        public string StartOutput { get; }

        public static Material Material(string name) =>
            Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == name);
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
