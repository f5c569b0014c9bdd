using System.Linq;
using UnityEngine;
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
            Assert.Contains("[Apply] vertex warp reset on cross-name writes: _RippleDistance x1;", _host.StartOutput);
            Assert.Contains("[Eval] particle blend: 3 particle-default material(s) read on their authored shader;", _host.StartOutput);

            // Vanilla materials stay on the game's own shader instance.
            var vanillaCreature = Resources.FindObjectsOfTypeAll<Shader>().First(s => s.name == "Custom/Creature" && s.isSupported);
            Assert.Same(vanillaCreature, HostFixture.Material("SwordIron_mat").shader);

            // Maps and colour under other names land in the target's slots; a stale cutoff and warp are reset.
            var torch = HostFixture.Material("CoolTorch_mat");
            Assert.Equal("CoolTorch_d", torch.GetTexture("_MainTex").name);
            Assert.Equal("CoolTorch_n", torch.GetTexture("_BumpMap").name);
            Assert.Equal(new Color(0.9f, 0.7f, 0.5f, 1f), torch.GetColor("_Color"));
            Assert.Equal(0f, torch.GetFloat("_Cutoff"));
            Assert.Equal(0f, HostFixture.Material("CoolBench_mat").GetFloat("_RippleDistance"));
            // A particle with no texture takes half its listed colour as its tint.
            Assert.Equal(new Color(0.1f, 0.3f, 0.5f, 0.5f), HostFixture.Material("CoolSpark_mat").GetColor("_TintColor"));
        }

        [Theory]
        [InlineData("CoolSword_mat", "MeshRebind", "Custom/Creature")]              // bundle copy of a vanilla-named shader
        [InlineData("CoolGlow_mat", "MeshFallbackCreature", "Custom/Creature")]     // mod shader, equipment
        [InlineData("CoolLantern_mat", "MeshFallbackPiece", "Custom/Piece")]        // mod shader, piece
        [InlineData("CoolSpark_mat", "ParticleDefault", "Legacy Shaders/Particles/Additive")]
        [InlineData("CoolLegs_armor", "ArmorToPlayer", "Custom/Player")]            // armour material on no renderer
        [InlineData("CoolScreen_mat", "ImageEffectPassThrough", "Hidden/BlitCopy")] // camera image effect
        public void EachWorldCaseGetsItsVerdictAndTarget(string material, string verdict, string target)
        {
            Assert.Contains($"wrote '{material}' ({verdict})", _host.StartOutput);
            var shader = HostFixture.Material(material).shader;
            Assert.Equal(target, shader.name);
            Assert.True(shader.isSupported);
        }
    }
}
