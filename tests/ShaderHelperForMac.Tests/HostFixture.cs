using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShaderHelperForMac.Tests
{
    /// <summary>One host session for the whole run: Harmony patches and the engine's registry are process-wide.</summary>
    public sealed class HostFixture
    {
        public HostFixture()
        {
            Session = HostSession.Start("ShaderHelperForMac", echo: false);
            StartOutput = Session.TakeOutput();
        }

        public HostSession Session { get; }

        /// <summary>What the plugin printed from its Awake through the world load.</summary>
        public string StartOutput { get; }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
