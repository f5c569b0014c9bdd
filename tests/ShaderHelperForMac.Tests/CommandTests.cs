/*
 * Types shaderhelper subcommands into the shared host's console and checks their output against
 * the example mods the host loads. The tests cover the overview commands, lookups by mod and by
 * material with their usage and not-found messages, observers that run over frames and seconds,
 * the patch and undo cycle on a rule file, the vanilla gate, and the baseline cache. Tests that
 * change rule files, config values, baseline names or the cache put them back in finally blocks,
 * since every test shares one host and its files.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using ShaderHelperForMac.Config;
using ShaderHelperForMac.Provenance;
using UnityEngine;
using Xunit;

namespace ShaderHelperForMac.Tests
{
    /// <summary>The `shaderhelper` subcommands, typed at the host's console after start-up.</summary>
    [Collection("host")]
    public sealed class CommandTests
    {
        readonly HostFixture _host;
        public CommandTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Types one line into the shared session and returns the output that line produced.
        /// </summary>
        string Run(string line) => _host.Session.Run(line);

        [Fact]
        public void OverviewCommandsReportTheWorld()
        {
            // An unknown subcommand also prints the usage text, which is where the capture stop
            // line comes from.
            Assert.Contains("Usage:  shaderhelper patch [radius] [DllName]", Run("shaderhelper"));
            Assert.Contains("shaderhelper capture stop", Run("shaderhelper nosuchcommand"));
            Assert.Contains("config reloaded.", Run("shaderhelper reload"));
            Assert.Contains("[Shader] name='CoolMod/Glow'  supported=False  dll='ExampleMod'", Run("shaderhelper shaders"));
            Assert.Contains("mat='WoodWall_mat'  shader='Custom/Piece'  supported=True  action=Original", Run("shaderhelper renderers"));
            Assert.Contains("[All] mat='CoolSword_mat'  shader='Custom/Creature'  supported=False  action=Fallback", Run("shaderhelper all"));
            Assert.Contains("logged 0 unhandled material(s) from 'ExampleMod'", Run("shaderhelper loaded ExampleMod"));
            // fallbackchain lists each fallback shader with its Shader.Find and Resources results;
            // one listed name is not loaded at all, so both lookups come back empty for it.
            string chain = Run("shaderhelper fallbackchain");
            Assert.Contains("[1] 'Custom/Creature'  Shader.Find: id=", chain);
            Assert.Contains("(1 supported; ids ", chain);
            Assert.Contains("'Particles/Standard Surface2'  Shader.Find: null  Resources: 0", chain);
            // Two loaded shaders share the name Custom/Piece, which bindprobe reports as a
            // collision.
            Assert.Contains("[BindProbe] name='Custom/Piece'  instances=2  COLLISION", Run("shaderhelper bindprobe"));
            Assert.Contains("vanilla-leaks=0  (OK)", Run("shaderhelper checkredesign"));
            Assert.Contains("materials eligible (option-3 admit):", Run("shaderhelper classify 3"));
            Assert.Contains("ShaderHelperForMac: running sweep...", Run("shaderhelper sweep"));
        }

        [Fact]
        public void ModCommandsTakeTheModsNameAndSayWhatTheyDoNotKnow()
        {
            Assert.Contains("8 shader(s) recorded for 'ExampleMod'", Run("shaderhelper dumpmod ExampleMod"));
            Assert.Contains("Usage: shaderhelper dumpmod <DllName>", Run("shaderhelper dumpmod"));
            // The mod name is typed in mixed case, so the scan must match DLL names without regard
            // to case.
            Assert.Contains("[Scan] mat='CoolGlow_mat'", Run("shaderhelper scan exampleMOD"));
            Assert.Contains("Usage: shaderhelper scan <DllName>", Run("shaderhelper scan"));
            Assert.Contains("transparent material(s) from 'ExampleMod'", Run("shaderhelper transparent ExampleMod"));
            // Each mod lookup has its own message for an unknown name, checked here with
            // NoSuchMod.
            Assert.Contains("'NoSuchMod' not in scan results", Run("shaderhelper transparent NoSuchMod"));
            Assert.Contains("bundle: 'coolmod_assets'  [toc-path]", Run("shaderhelper dlls"));
            Assert.Contains("(no bundle attributions for 'NoSuchMod')", Run("shaderhelper dlls NoSuchMod"));
            Assert.Contains("    coollantern", Run("shaderhelper dumpprefabmap ExampleMod"));
            Assert.Contains("(no prefab-root attributions for 'NoSuchMod')", Run("shaderhelper dumpprefabmap NoSuchMod"));
            Assert.Contains("root='coolwall'  renderers=1", Run("shaderhelper modprefabs ExampleMod"));
            Assert.Contains("no prefab roots attributed to 'NoSuchMod'", Run("shaderhelper modprefabs NoSuchMod"));
            Assert.Contains("attribution='ExampleMod'", Run("shaderhelper bundles coolmod"));
            Assert.Contains("[Prefab] root='CoolFlameFX'", Run("shaderhelper prefab Cool"));
            Assert.Contains("no GameObject matched 'NoSuchThing'", Run("shaderhelper prefab NoSuchThing"));
            Assert.Contains("Usage: shaderhelper suggest <DllName> [write]", Run("shaderhelper suggest"));
            Assert.Contains("Dry-run: nothing written.", Run("shaderhelper suggest ExampleMod"));
            // The rule file's text is kept so the finally block can write it back and reload,
            // whatever suggest write appended.
            string file = _host.RuleFile("ExampleMod.txt"), before = File.ReadAllText(file);
            try
            {
                // Writing appends the suggested [prefab] lines; the dry run that follows must
                // count the same number as already present, showing the written lines are read
                // back as rules.
                var appended = Regex.Match(Run("shaderhelper suggest ExampleMod write"), @"appended (\d+) \[prefab\] line\(s\)");
                Assert.True(appended.Success && int.Parse(appended.Groups[1].Value) >= 8);
                Assert.Contains("already-present: " + appended.Groups[1].Value, Run("shaderhelper suggest ExampleMod"));
            }
            finally
            {
                _host.WriteRules(file, before);
                Run("shaderhelper reload");
            }
        }

        [Fact]
        public void MaterialCommandsTakeSeveralNamesAndSayWhatTheyDoNotKnow()
        {
            // whymat reports each name it is given: the game's SwordIron_mat is in the baseline,
            // the mod's CoolSword_mat is not.
            string why = Run("shaderhelper whymat CoolSword_mat SwordIron_mat");
            Assert.Contains("'CoolSword_mat' base='CoolSword_mat'  nameInBaseline=False", why);
            Assert.Contains("'SwordIron_mat' base='SwordIron_mat'  nameInBaseline=True  matsFound=1  optionGate(PASS=0, FAIL=1)", why);
            Assert.Contains("Usage: shaderhelper whymat", Run("shaderhelper whymat"));
            // Each argument, material or shader name alike, is reported with the set or rule that
            // claims it, or as in no set.
            string check = Run("shaderhelper checkvanilla SwordIron_mat CoolFlame_mat CoolMod/Glow Custom/Creature NoSuch_mat");
            Assert.Contains("'SwordIron_mat': baselineMat", check);
            Assert.Contains("'CoolFlame_mat': rule [transparent] mat:CoolFlame_mat → Transparent", check);
            Assert.Contains("'CoolMod/Glow': shader→dll 'ExampleMod'", check);
            Assert.Contains("'Custom/Creature': vanillaShader, valheimShaderList", check);
            Assert.Contains("'NoSuch_mat': in no set", check);
            Assert.Contains("Usage: shaderhelper checkvanilla", Run("shaderhelper checkvanilla"));
            // explain covers both the asset and its live (Instance) copy, with the numbered step
            // that chose the action.
            string explain = Run("shaderhelper explain CoolSword_mat");
            Assert.Contains("mat='CoolSword_mat' id=", explain);
            Assert.Contains("mat='CoolSword_mat (Instance)' id=", explain);
            Assert.Contains("[1] → Fallback     Valheim shader name 'Custom/Creature' matched", explain);
            Assert.Contains("→ action=Original", explain);
            Assert.Contains("no live material named 'NoSuch_mat'", Run("shaderhelper explain NoSuch_mat"));
            Assert.Contains("Usage: shaderhelper explain <MatName>", Run("shaderhelper explain"));
            // Two loaded shaders carry the name Custom/Creature, matching fallbackchain's count of
            // one supported among its ids.
            Assert.Contains("Resources matches: 2", Run("shaderhelper resolveshader Custom/Creature"));
            Assert.Contains("Usage: shaderhelper resolveshader", Run("shaderhelper resolveshader"));
        }

        [Fact]
        public void ObserversWatchOverFramesAndEquipDumpsTracedMaterials()
        {
            // watch runs for the given seconds; seconds 1.5 moves the host's clock past that so
            // the end line is printed.
            Assert.Contains("watching 'CoolSword_mat' for 1.0s", Run("shaderhelper watch CoolSword_mat 1"));
            Assert.Contains("[Watch] end    mat='CoolSword_mat'", Run("seconds 1.5"));
            Assert.Contains("Usage: shaderhelper watch", Run("shaderhelper watch"));
            Assert.Contains("matches=2", Run("shaderhelper watchr CoolWall 1"));
            Assert.Contains("[WatchR] end", Run("seconds 1.5"));
            Assert.Contains("Usage: shaderhelper watchr", Run("shaderhelper watchr"));
            Assert.Contains("[PSProbe] dist=2.2  parent='(root)'  go='CoolFlameFX(Clone)'", Run("shaderhelper psprobe 10"));
            // A second number asks psprobe to keep watching, which needs a [useshader] mat: rule,
            // and the loaded rules have none.
            Assert.Contains("psprobe-watch requires at least one [useshader] mat: rule", Run("shaderhelper psprobe 10 2"));
            Assert.Contains("Usage: shaderhelper capture start", Run("shaderhelper capture"));
            Assert.Contains("capture started (radius=10", Run("shaderhelper capture start 10"));
            // Three frames pass so the capture sees the nearby flame material before it is
            // stopped.
            Run("frames 3");
            Assert.Contains("mat='CoolFlame_mat'", Run("shaderhelper capture stop"));
            // Stopping a second time reports that nothing is running rather than failing.
            Assert.Contains("no capture is currently running", Run("shaderhelper capture stop"));

            // Bridge Trace Mat Names targets the equip hook's property dump.
            ConfigEntry<string> trace = Plugin.Instance.Config.Bind("Diagnostics", "Bridge Trace Mat Names", "");
            try
            {
                trace.Value = "CoolSword_mat";
                Run("shaderhelper reload");
                string equip = Run("equip CoolSword");
                Assert.Contains("[MatDump] ── mat='CoolSword_mat (Instance)'", equip);
                Assert.Contains("label='AttachItem' ──", equip);
                // CoolGlow_mat is not in the trace list, so it gets no dump.
                Assert.DoesNotContain("[MatDump] ── mat='CoolGlow_mat", equip);
            }
            finally { trace.Value = ""; }
        }

        [Fact]
        public void PatchWritesABatchTheSweepAppliesAndUndoRemovesIt()
        {
            // A mod whose rule file names none of its materials: its bundle is loaded late, its shader stays pink.
            _host.WriteBundle("PinkMod/pinkmod", "bundle pinkmod\nshader PinkMod/Stone\n  unsupported\n  property _Color Color 1 1 1 1\n" +
                "material PinkStone_mat\n  shader PinkMod/Stone\nprefab PinkRock\n  renderer MeshRenderer PinkStone_mat\n");
            Run("loadbundle PinkMod/pinkmod");
            Run("spawn PinkRock 0 0 300");
            string file = _host.RuleFile("PinkMod.txt");
            // The file's own rules, one naming a material in quotes because of its space; undo
            // must leave exactly this text.
            const string own = "[forcefallback]\nsuffix:_author\n[useshader]\nmat:\"Used mat\" Custom/Creature\n";
            try
            {
                _host.WriteRules(file, own);
                // The rock was spawned at z 300 and the player now stands at z 299, so it is 1.0 m
                // away, inside the 5 m radius used below.
                Run("move 0 0 299");
                // The material is listed as pink because its shader stays unsupported and no rule
                // names it yet.
                Assert.Contains("[Pink] mat='PinkStone_mat'  shader='PinkMod/Stone'", Run("shaderhelper pink"));
                Assert.Contains("mat='PinkStone_mat'  shader='PinkMod/Stone'  supported=False  action=Original  dll='PinkMod'  patch=yes [fallback]",
                    Run("shaderhelper nearby 5"));
                // A mod filter that matches nothing leaves the material out and counts no
                // patch=yes lines.
                string other = Run("shaderhelper nearby NoSuchMod 5");
                Assert.Contains("within 5m (filter 'NoSuchMod'); 0 with patch=yes", other);
                Assert.DoesNotContain("PinkStone_mat", other);
                // patch appends one batch holding a [fallback] line for the material, with its
                // shader, parent and distance as a trailing comment.
                string patch = Run("shaderhelper patch 5");
                Assert.Contains("added 1 rule(s) across 1 mod(s)", patch);
                Assert.Contains("[Patch]   [fallback] mat:PinkStone_mat    # shader='PinkMod/Stone'  parent='PinkRock(Clone)'  dist=1.0m", patch);
                // After three frames the sweep has read the new rule and put Custom/Creature on
                // the material.
                Run("frames 3");
                Assert.Equal("Custom/Creature", Assert.Single(HostFixture.ShadersOn("PinkStone_mat")).name);
                Assert.Contains("PinkMod.txt  1 rule(s)", Run("shaderhelper patches"));
                // A second patch finds the rule already there and adds nothing.
                Assert.Contains("no rules to add within 5m", Run("shaderhelper patch 5"));
                // The batch's lines are read as rules of their section, beside the file's own.
                string rules = Run("shaderhelper checkvanilla PinkStone_mat Hat_AUTHOR");
                Assert.Contains("'PinkStone_mat': rule [fallback] mat:PinkStone_mat → Fallback", rules);
                Assert.Contains("'Hat_AUTHOR': rule [forcefallback] suffix:_author → Fallback", rules);
                // Matching is on the whole material name without regard to case, and a quoted name
                // with a space counts; a mere prefix does not.
                Assert.True(PatchBatch.FileAlreadyHasMatRule(file, "pinkstone_MAT"));
                Assert.True(PatchBatch.FileAlreadyHasMatRule(file, "Used mat"));
                Assert.False(PatchBatch.FileAlreadyHasMatRule(file, "PinkStone"));
                // The --save label is cut down to file-name-safe characters: ".." leaves none and
                // is refused, while pink/fixed becomes pink_fixed.
                Assert.Contains("has no file-name-safe characters", Run("shaderhelper matdump PinkStone_mat --save=.."));
                Assert.Contains("(label='pink_fixed')", Run("shaderhelper matdump PinkStone_mat --save=pink/fixed"));

                // An unknown batch id is reported; with no id undo removes the batch that patch
                // wrote.
                Assert.Contains("no batch with id 'nosuchid'", Run("shaderhelper undo nosuchid"));
                Assert.Contains("Undo: removed 1 batch(es) across 1 file(s).", Run("shaderhelper undo"));
                Run("frames 3");
                // Line endings are normalised so the comparison holds whichever ones the file was
                // written with.
                Assert.Equal(own, File.ReadAllText(file).Replace("\r\n", "\n"));
                Assert.Contains("no patch batches found", Run("shaderhelper patches"));
                Assert.Contains("no patch batches to undo", Run("shaderhelper undo"));
                // Without the rule the sweep leaves the mod's shader as it is: once the mod sets it
                // again, the material stays pink.
                Run("setshader PinkStone_mat = PinkMod/Stone");
                _host.Sweep();
                Assert.Equal("PinkMod/Stone", Assert.Single(HostFixture.ShadersOn("PinkStone_mat")).name);

                // A second dump after the revert is compared with the one saved while fixed: the
                // shader change shows with ~, and a property found only under the creature shader
                // with -.
                Run("shaderhelper matdump PinkStone_mat --save=pink-again");
                string diff = Run("shaderhelper matdump --diff pink/fixed pink-again");
                Assert.Contains("mat 'PinkStone_mat (Instance)': ", diff);
                Assert.Contains("~ shader: 'Custom/Creature' → 'PinkMod/Stone'", diff);
                Assert.Contains("- _Glossiness (Range): 0.5   (only in 'pink/fixed')", diff);
                // An unknown dump name and a missing second name each give their own message.
                Assert.Contains("no saved dump 'nosuch'", Run("shaderhelper matdump --diff pink/fixed nosuch"));
                Assert.Contains("Usage: shaderhelper matdump --diff", Run("shaderhelper matdump --diff pink/fixed"));
            }
            finally
            {
                // The test's rule file is removed, the rules reloaded and the player put back at
                // the origin, so later tests start from the usual state.
                File.Delete(file);
                Run("shaderhelper reload");
                Run("move 0 0 0");
            }
        }

        [Fact]
        public void PinkListsAMaterialTheVanillaGateLeavesPink()
        {
            // A cache captured with a mod installed holds the mod's material name; on its copy of a
            // game shader the sweep vetoes it, though a rule would give it an action.
            _host.WriteBundle("VetoMod/vetomod", "bundle vetomod\nshader Custom/StaticRock\n  unsupported\n" +
                "material VetoRock_mat\n  shader Custom/StaticRock\n");
            // The name is added straight to the plugin's baseline set and removed in finally, so
            // other tests see the set unchanged.
            Plugin._baselineMatNames.Add("VetoRock_mat");
            try
            {
                Run("loadbundle VetoMod/vetomod");
                // Its name is in the baseline while its shader is an unsupported copy of a game
                // shader, so it stays pink, marked vetoed, with no known DLL.
                Assert.Contains("[Pink] mat='VetoRock_mat'  shader='Custom/StaticRock'  supported=False  errorPink=False  dll='unknown'  vetoed",
                    Run("shaderhelper pink"));
            }
            finally { Plugin._baselineMatNames.Remove("VetoRock_mat"); }
        }

        [Fact]
        public void CaptureVanillaWritesTheCacheTheNextStartLoads()
        {
            string cache = _host.RuleFile("vanilla_baseline.cache");
            // The shipped cache bytes are kept and written back in finally, since capturevanilla
            // and Save below overwrite the file.
            byte[] shipped = File.ReadAllBytes(cache);
            try
            {
                string o = Run("shaderhelper capturevanilla");
                // The capture still runs with mod shaders loaded, warning about them, and names
                // the game version and the file it wrote.
                Assert.Contains("WARNING — 9 mod shader(s) were found", o);
                Assert.Contains("Valheim '0.219.16' → " + cache, o);
                // The next start keeps this capture over the embedded baseline, and loads it.
                string dir = Path.GetDirectoryName(cache);
                var log = new ManualLogSource("test");
                Assert.False(VanillaBaselineCache.TryExtractEmbeddedBaseline(dir, log));
                var mats = new HashSet<string>();
                var bundles = new HashSet<string>();
                var shaders = new HashSet<string>();
                // TryLoad fills the three sets from the capture and returns the version stored in
                // it.
                Assert.True(VanillaBaselineCache.TryLoad(dir, log, mats, bundles, shaders, out string version));
                Assert.Equal("0.219.16", version);
                Assert.Contains("SwordIron_mat", mats);
                Assert.Contains("CoolSword_mat", mats);
                // Names are kept without the (Instance) suffix that live copies carry.
                Assert.DoesNotContain("CoolSword_mat (Instance)", mats);
                Assert.Contains("vanilla_shaders", bundles);
                Assert.Contains("Custom/Creature", shaders);

                // No cache, or one with bundle names alone (it can't tell vanilla materials from mod ones), is not loaded.
                Assert.False(VanillaBaselineCache.TryLoad(Path.Combine(dir, "none"), log, mats, bundles, shaders, out _));
                // Save overwrites the cache with a bundle name alone under version 1.2.3, which
                // TryLoad must then refuse.
                VanillaBaselineCache.Save(dir, new string[0], new[] { "bundle_a" }, new string[0], "1.2.3");
                Assert.False(VanillaBaselineCache.TryLoad(dir, log, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), out _));
            }
            finally { File.WriteAllBytes(cache, shipped); }
        }
    }
}
