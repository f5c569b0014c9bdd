/*
 * Checks what the plugin logs and does at start, and how its material sweep rebinds shaders. Every
 * test runs against one shared host session. Most tests either read the fixture's captured start
 * output or call Sweep, then read the shaders left on named materials through
 * HostFixture.ShadersOn. Tests that edit rule files or patch methods undo the change in a finally
 * block or through WithRules, because later tests in the collection see the same session.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using ShaderHelperForMac.Config;
using ShaderHelperForMac.Replacement;
using UnityEngine;
using Xunit;

namespace ShaderHelperForMac.Tests
{
    /// <summary>
    /// The "host" collection makes xUnit hand one HostFixture to these tests and to TriggerTests
    /// and run them one at a time, so state left by one test is visible to the next.
    /// </summary>
    [Collection("host")]
    public sealed class StartAndSweepTests
    {
        readonly HostFixture _host;
        public StartAndSweepTests(HostFixture host) { _host = host; }

        [Fact]
        public void StartBindsLoadsScansReadsRulesAndRegistersTheCommand()
        {
            // StartOutput is the log of the single start, so these asserts only look for
            // substrings and do not depend on line order.
            string o = _host.StartOutput;
            Assert.True(File.Exists(Path.Combine(_host.Session.GameRoot, "BepInEx", "config", "aaa.jalvalix.shaderhelperformac.cfg")));
            Assert.Contains("[VanillaCache] fresh install: extracted the embedded vanilla baseline", o);
            Assert.Contains("loaded as authoritative baseline: 10 material name(s), 17 shader name(s), 2 bundle name(s)", o);
            Assert.Contains("Scanned plugins: 9 mod shader(s) recorded across 2 DLL(s).", o);
            Assert.True(File.Exists(_host.RuleFile("usefallbackshader.txt")));
            // The one fallback DLL and the one transparent mat rule counted here come from the
            // rule files shipped with the example mod, so editing those files changes this line.
            Assert.Contains("Config loaded: 0 transparent, 1 fallback, 0 original DLL(s); 1 transparent mat rule(s)", o);
            // The first scene holds only the mod's unsupported copy of the game's shader.
            Assert.Contains("Using fallback shader (unsupported, last resort): 'Custom/Creature'", o);
            Assert.Contains("Harmony patches installed.", o);
            Assert.Contains("Console command 'shaderhelper' registered.", o);
            // At start the cached baseline matches the reported game version; TriggerTests forces
            // the drift case.
            Assert.DoesNotContain("version drift", o);
            Assert.Contains("bundle: 'coolmod_embedded'  [toc-path]", _host.Session.Run("shaderhelper dlls ExampleMod"));
            Assert.Contains("Vanilla source:         cache (mats=10, shaders=17, bundles=2)", _host.Session.Run("shaderhelper status"));
        }

        [Fact]
        public void FirstSweepRebindsThePinkModMaterialsAndLeavesTheVanillaOnes()
        {
            string o = _host.StartOutput;
            // The mod's unsupported copy of Custom/Creature is rebound to the game's supported
            // shader of the same name, so source and target read alike.
            Assert.Contains("[Fallback] 'Custom/Creature' → 'Custom/Creature' on mat 'CoolSword_mat (Instance)'", o);
            Assert.Contains("[Fallback] 'CoolMod/Lantern' → 'Custom/Creature' on mat 'CoolLantern_mat (Instance)'", o);
            // A piece shader is handled by the piece auto-default and is not logged under the
            // generic fallback tag.
            Assert.Contains("[PieceMeshAutoDefault] 'Custom/Piece' → 'Custom/Creature' on mat 'CoolWall_mat (Instance)'", o);
            Assert.Contains("[Transparent] 'CoolMod/Flame' → 'Particles/Standard Unlit' on mat 'CoolFlame_mat (Instance)'", o);
            // Each mod material must end up with only the supported Custom/Creature shader; the
            // message names the material and shader that failed.
            foreach (string mod in new[] { "CoolSword_mat", "CoolGlow_mat", "CoolChest_mat", "CoolWall_mat", "CoolLantern_mat" })
                Assert.All(HostFixture.ShadersOn(mod), s => Assert.True(s.isSupported && s.name == "Custom/Creature", mod + ": " + s.name));
            // Vanilla materials only have to stay supported; no particular shader is required.
            foreach (string vanilla in new[] { "SwordIron_mat", "WoodWall_mat", "PlayerBody_mat", "Runestone_mat" })
                Assert.All(HostFixture.ShadersOn(vanilla), s => Assert.True(s.isSupported, vanilla));
            Assert.DoesNotContain("on mat 'SwordIron_mat", o);
        }

        [Fact]
        public void RuleAddedToTheModFileChangesTheNextSweep()
        {
            // The rule file is edited in place, so its text is saved first for the finally block
            // to restore.
            string file = _host.RuleFile("ExampleMod.txt");
            string before = File.ReadAllText(file);
            try
            {
                Assert.Equal("Particles/Standard Unlit", HostFixture.ShadersOn("CoolFlame_mat").Single().name);
                // Appending a [forcefallback] mat rule moves CoolFlame_mat from the transparent
                // shader to the fallback shader at the next sweep.
                _host.WriteRules(file, before + "\n[forcefallback]\nmat:CoolFlame_mat\n");
                _host.Sweep();
                Assert.Equal("Custom/Creature", HostFixture.ShadersOn("CoolFlame_mat").Single().name);
            }
            finally
            {
                _host.WriteRules(file, before);
                // Writing the old text back is followed by reload so the plugin rereads its rules
                // and later tests start from the shipped rule set.
                _host.Session.Run("shaderhelper reload");
            }
        }

        [Fact]
        public void ASweepThatThrowsLeavesTheNextSweepFree()
        {
            // A separate Harmony id lets UnpatchAll remove only this test's patch.
            var harmony = new Harmony("tests.sweep-throws");
            // The prefix throws before TryReplaceMaterial's body runs, so every replacement
            // attempted during the sweep fails.
            harmony.Patch(AccessTools.Method(typeof(ReplacementCore), nameof(ReplacementCore.TryReplaceMaterial)),
                prefix: new HarmonyMethod(typeof(StartAndSweepTests), nameof(Throw)));
            // Sweep returns output that carries the exception message rather than throwing, so the
            // failure is reported inside the sweep.
            try { Assert.Contains("a renderer failed", _host.Sweep()); }
            finally { harmony.UnpatchAll(harmony.Id); }
            // After unpatching, a second sweep must reach its end line, so a failed sweep must not
            // leave anything that blocks the next one.
            Assert.Contains("[SweepEnd]   trigger='console-sweep'", _host.Sweep());
        }

        static void Throw() => throw new System.InvalidOperationException("a renderer failed");

        [Fact]
        public void VanillaMaterialStaysUnderAHardRule()
        {
            _host.WithRules("VetoTest.txt", "[forcefallback]\nmat:torch_flame\n", () =>
            {
                // torch_flame is a vanilla material, so the hard rule on it is logged as vetoed
                // and not applied.
                Assert.Contains("[Vetoed-hard]  mat:torch_flame", _host.Sweep());
                Assert.Equal("Particles/Standard Unlit2", HostFixture.ShadersOn("torch_flame").Single().name);
            });
        }

        [Fact]
        public void HardAndSoftRulesFollowTheRuleSections()
        {
            // In this rule text, section names differ in case. "# a comment" after a rule is
            // dropped, but the # in Soft#1 stays part of the name. Quotes let a material name
            // contain a space.
            _host.WithRules("RuleTest.txt", "[ForceTransparent]\nsuffix:_hardfx   # a comment\n[useshader]\nmat:\"Used mat\" Custom/Creature\n" +
                "[fallback]\nmat:Soft#1\nmat:WoodWall_mat\n[transparent]\nsuffix:_softfx\n[original]\nmat:Kept_mat\n[prefab]\npiece_woodwall\n", () =>
            {
                _host.Sweep();
                var made = new List<Material>();
                // Each material made here is recorded so the finally block destroys it; Standard
                // only gives the material a shader, and the cases differ only by name.
                Material M(string name) { var m = new Material(Shader.Find("Standard")) { name = name }; made.Add(m); return m; }
                try
                {
                    // Worked case: the suffix rule _hardfx matches "Spark_HardFX (Instance)", so
                    // suffix matching ignores case and the " (Instance)" tail.
                    Assert.True(PatchBatch.IsHardMatRule(M("Spark_HardFX (Instance)")));
                    Assert.True(PatchBatch.IsHardMatRule(M("Used mat")));
                    // [fallback], [transparent] and [original] give soft rules, so Soft#1 is soft
                    // and not hard.
                    Assert.False(PatchBatch.IsHardMatRule(M("Soft#1")));
                    Assert.True(PatchBatch.IsSoftMatRule(M("Soft#1")));
                    Assert.True(PatchBatch.IsSoftMatRule(M("Smoke_softfx")));
                    Assert.True(PatchBatch.IsSoftMatRule(M("Kept_mat")));
                    // A material caught by a hard suffix rule is not also reported as soft.
                    Assert.False(PatchBatch.IsSoftMatRule(M("Spark_hardfx")));
                    // A soft rule on a vanilla name counts only for materials under a [prefab] root.
                    Assert.False(PatchBatch.IsSoftMatRule(M("WoodWall_mat")));
                    // This wall's root name starts with piece_woodwall, the [prefab] entry, so its
                    // WoodWall_mat passes the soft check that the loose material failed.
                    Renderer wall = Resources.FindObjectsOfTypeAll<Renderer>().First(r => r.transform.root.name.StartsWith("piece_woodwall"));
                    Assert.True(PatchBatch.IsSoftMatRule(wall.sharedMaterial));
                }
                finally { made.ForEach(Object.Destroy); }
            });
        }

        [Fact]
        public void AutoDefaultsRebindModParticleAndHunFXMaterialsAndNoRuleKeepsTheShader()
        {
            // The test bundle holds an unsupported HunFX shader, an unsupported plain mod shader,
            // and a particle renderer whose material uses Custom/Creature.
            _host.WriteBundle("TestFX/testfx",
                "bundle testfx\nshader HunFX/SH_test\n  unsupported\n  property _MainTex Texture white\n" +
                "shader TestFX/Plain\n  unsupported\n" +
                "material Test_hunfx\n  shader HunFX/SH_test\nmaterial Test_spark\n  shader Custom/Creature\nmaterial Test_plain\n  shader TestFX/Plain\n" +
                "prefab TestFX\n  child hun\n    renderer MeshRenderer Test_hunfx | Test_plain\n" +
                "  child spark\n    component ParticleSystem\n    renderer ParticleSystemRenderer Test_spark\n");
            Assert.Contains("host: loaded bundle 'testfx'", _host.Session.Run("loadbundle TestFX/testfx memory"));
            _host.Sweep();
            // With no rule, a HunFX material goes to the additive particle shader.
            Assert.Equal("Legacy Shaders/Particles/Additive", HostFixture.ShadersOn("Test_hunfx").Single().name);
            // A material on a ParticleSystemRenderer goes to the alpha-blended particle shader.
            Assert.Equal("Legacy Shaders/Particles/Alpha Blended", HostFixture.ShadersOn("Test_spark").Single().name);
            // A mesh material whose unsupported shader matches no rule and no auto-default keeps
            // that shader.
            Assert.Equal("TestFX/Plain", HostFixture.ShadersOn("Test_plain").Single().name);
        }
    }
}
