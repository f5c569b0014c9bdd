using Xunit;

namespace ShaderHelper.Tests
{
    [Collection("host")]
    public sealed class StartTests
    {
        readonly HostFixture _host;
        public StartTests(HostFixture host) { _host = host; }

        [Fact]
        public void WorldLoadPassRebindsThePinkModMaterials()
        {
            Assert.Contains("[Baseline] schema 6, valheim-version=0.219.16", _host.StartOutput);
            Assert.Contains("patches: 5 applied, 0 skipped", _host.StartOutput);
            Assert.Contains("[Eval] world load:", _host.StartOutput);
            Assert.Contains("[Apply] wrote", _host.StartOutput);

            var sword = HostFixture.Material("CoolSword_mat");
            Assert.Equal("Custom/Creature", sword.shader.name);
            Assert.True(sword.shader.isSupported);
            Assert.True(HostFixture.Material("SwordIron_mat").shader.isSupported);
        }
    }
}
