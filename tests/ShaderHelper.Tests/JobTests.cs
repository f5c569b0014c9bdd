/*
 * Types console lines into the shared ShaderHelper host and checks the log lines the plugin prints
 * for late shader assignments, equipping, leaving and rejoining a world, and a slow frame. Each
 * test reads only the output of its own lines, but all share one world.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ShaderHelper.Tests
{
    [Collection("host")]
    public sealed class JobTests
    {
        readonly HostFixture _host;
        public JobTests(HostFixture host) { _host = host; }

        [Fact]
        public void LateShaderAssignmentsGiveOneBurstAndOnePass()
        {
            // Both materials are pointed at shaders before any frame runs, so the plugin sees them
            // as one burst; CoolWall_mat's shader is still unsupported right after the assignment.
            _host.Session.Run("setshader CoolWall_mat = Custom/Piece");
            _host.Session.Run("setshader CoolTorch_mat = CoolMod/Lit");
            Assert.False(HostFixture.Material("CoolWall_mat").shader.isSupported);

            // After 60 frames both assignments must have been counted together and repaired by a
            // single queued pass, leaving both materials on supported shaders.
            var output = _host.Session.Run("frames 60");
            Assert.Contains("[Eval] late shader burst: 2 assignment(s) of 2 distinct material(s)", output);
            Assert.Single(Regex.Matches(output, "-> one pass queued"));
            Assert.Single(Regex.Matches(output, @"\[Eval\] late shader: "));
            Assert.True(HostFixture.Material("CoolWall_mat").shader.isSupported);
            Assert.True(HostFixture.Material("CoolTorch_mat").shader.isSupported);
        }

        [Fact]
        public void EquippingLogsEachMaterialWithItsVerdict()
        {
            // The torch attaches two materials, all found in the world-load seed; each gets its
            // own line with the verdict and any property carried from _BaseColor into _TintColor.
            var item = _host.Session.Run("equip CoolTorch");
            Assert.Contains("[Equip] AttachItem 'CoolTorch' (Torch): 2 material(s), 0 not in the world-load seed", item);
            Assert.Contains("'CoolSpark_mat' mod AlreadyCorrect", item);
            Assert.Contains("carried _TintColor<-_BaseColor", item);

            var armour = _host.Session.Run("equip CoolLegs");
            Assert.Contains("[Equip] AttachArmor 'CoolLegs' (Legs): 1 material(s)", armour);
            Assert.Contains("'CoolLegs_mat' mod AlreadyCorrect", armour);
        }

        [Fact]
        public void LeavingTheWorldReportsCoverageLateTotalsAndWork()
        {
            // join runs inside the first assertion, before the leave output is checked, so the
            // world is loaded again for later tests even if a following assertion fails.
            var output = _host.Session.Run("leave");
            Assert.Contains("[Eval] world load: ", _host.Session.Run("join"));
            Assert.Contains("[Coverage] world close: ", output);
            Assert.Matches(@"\[Coverage\] placeholder-shaped now: \d+ loaded material\(s\)", output);
            Assert.Contains("[Eval] late shader totals at world close: ", output);
            Assert.Matches(@"\[Eval\] world closed\. equipment: seed \d+ prefab\(s\).*; total plugin work \d+ ms\.", output);
        }

        [Fact]
        public void ASlowFrameGivesAHitchLine()
        {
            // A 120 ms frame must give a line with a three-digit time and the plugin's own share
            // to one decimal, saying the hitch was not this plugin's.
            var output = _host.Session.Run("hitch 120");
            Assert.Matches(@"\[Hitch\] frame \d+: \d{3} ms, ShaderHelper work \d+\.\d ms \(not this plugin\)\.", output);
        }
    }
}
