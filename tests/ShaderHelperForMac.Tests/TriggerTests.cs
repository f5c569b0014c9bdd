/*
 * Drives host events through console lines on the shared session and checks that the plugin reacts
 * to each one without being asked: world load, bundle loads, location spawns, equipping, swinging
 * and elapsed time. Run forwards one line and returns only what that line printed. The name
 * lookups search every loaded material, including inactive ones. Shared state that a test changes
 * (a static version string, a config entry, rule files) is put back in a finally block or through
 * WithRules. The last test starts a separate child host because it needs a world built differently
 * from the shared one.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host.Tests;
using UnityEngine;
using Xunit;

namespace ShaderHelperForMac.Tests
{
    /// <summary>What the plugin does by itself when the game acts: each trigger caused by the host.</summary>
    [Collection("host")]
    public sealed class TriggerTests
    {
        readonly HostFixture _host;
        public TriggerTests(HostFixture host) { _host = host; }

        string Run(string line) => _host.Session.Run(line);

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets, so one name can yield
        /// several materials.
        /// </summary>
        static Material[] Materials(string name) => Resources.FindObjectsOfTypeAll<Material>().Where(m => m.name == name).ToArray();

        /// <summary>A mesh renderer's material the sweep made transparent keeps its shader and draws nothing.</summary>
        static void AssertInvisible(string material)
        {
            var mats = HostFixture.MaterialsOn(material);
            // Without this check, Assert.All over an empty set would pass and an unknown material
            // name would count as invisible.
            Assert.NotEmpty(mats);
            Assert.All(mats, m => Assert.Equal(0f, m.color.a));
        }

        [Fact]
        public void WorldLoadAttributesUpgradesRefreshesChecksTheVersionAndSweeps()
        {
            string o = _host.StartOutput;
            Assert.Contains("retroactive bundle sweep (ZNetScene.Awake prefix): 2 bundle(s) attributed", o);
            // The shader id changes from run to run, so a regex matches it.
            Assert.Matches(@"Upgraded fallback shader: 'Custom/Creature' \(id=\d+\) → 'Custom/Creature'", o);
            Assert.Contains("canonical shader ID(s) added from the game's loaded bundles", o);
            Assert.Contains("[SweepEnd]   trigger='ZNetScene.Awake'", o);
            Assert.Contains("[BindProbe-ShaderFind] requestedName='Custom/Creature'", o);

            // A baseline captured for another game version is reported at the next world load.
            string cached = Plugin._cachedValheimVersionForDriftCheck;
            // The field is static and shared, so the faked baseline version is restored in
            // finally.
            Plugin._cachedValheimVersionForDriftCheck = "0.1.0";
            try
            {
                // Leaving and joining causes another world load, which runs the drift check and
                // starts a sweep.
                Run("leave");
                string join = Run("join");
                Assert.Contains("version drift: cache was produced for Valheim '0.1.0' but this install reports '0.219.16'", join);
                Assert.Contains("[SweepStart] trigger='ZNetScene.Awake'", join);
            }
            finally { Plugin._cachedValheimVersionForDriftCheck = cached; }
        }

        [Fact]
        public void BundleLoadedEachWayIsAttributedAndTheMaterialsItHandsOutAreReplaced()
        {
            // Each pair is a load method and an asset request. Requests starting with "all" hand
            // out materials directly; the rest hand out only prefabs.
            var ways = new[] { ("file", "all"), ("memory", "prefabs"), ("stream", "allasync"), ("fileasync", "prefabsasync"), ("memoryasync", "all"), ("streamasync", "allasync") };
            foreach (var (how, assets) in ways)
            {
                string name = "way_" + how;
                // Each iteration uses its own bundle name so attribution is checked per load, not
                // matched against an earlier bundle.
                _host.WriteBundle("ExampleMod/" + name, $"bundle {name}\nshader CoolMod/Late\n  unsupported\n  property _Color Color 1 1 1 1\n" +
                    $"material {name}_mat\n  shader CoolMod/Late\nprefab {name}_prefab\n  renderer MeshRenderer {name}_mat\n");
                Assert.Contains($"host: loaded bundle '{name}'", Run($"loadbundle ExampleMod/{name} {how} {assets}"));
                Assert.Contains($"bundle: '{name}'", Run("shaderhelper dlls ExampleMod"));
                // Materials handed out by the load are replaced at once; a prefab's wait for the next sweep.
                Assert.Equal(assets.StartsWith("all"), Materials(name + "_mat").Single().shader.isSupported);
            }
            Assert.Contains("root='way_memory_prefab'", Run("shaderhelper modprefabs ExampleMod"));
        }

        [Fact]
        public void LocationSweepIsSkippedUntilARuleChanges()
        {
            // Sweeping first means nothing has changed, so the following location spawn is
            // skipped.
            _host.Sweep();
            Assert.Contains("[SweepSkip]  trigger='Location.Awake'", Run("spawn Runestone 0 0 60"));
            _host.WithRules("LocationTest.txt", "[forcetransparent]\nmat:CoolLegs_mat\n", () =>
            {
                // Adding a rule file counts as a change, so the same kind of spawn now starts a
                // sweep.
                Assert.Contains("[SweepStart] trigger='Location.Awake'", Run("spawn Runestone 0 0 70"));
                AssertInvisible("CoolLegs_mat");
            });
        }

        [Fact]
        public void EquippingReplacesTheItemsMaterialsAndPolishesItsMetal()
        {
            _host.WriteBundle("EquipTest/equiptest", "bundle equiptest\nshader CoolMod/Late\n  unsupported\n  property _Color Color 1 1 1 1\n" +
                "texture EquipAxe_m\nmaterial EquipAxe_mat\n  shader CoolMod/Late\n  texture _MetallicGlossMap EquipAxe_m\n" +
                "prefab EquipAxe\n  component ItemDrop m_itemData.m_shared.m_itemType=OneHandedWeapon\n  child attach\n    renderer MeshRenderer EquipAxe_mat\n");
            Run("loadbundle EquipTest/equiptest file prefabs");
            Assert.Contains("[Fallback] 'CoolMod/Late' → 'Custom/Creature' on mat 'EquipAxe_mat'", Run("equip EquipAxe"));
            Run("equip CoolSword");
            // Inactive renderers are included, and Distinct drops a material shared by several
            // renderers, so exactly two remain.
            var held = Player.m_localPlayer.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials)
                .Where(m => m.name == "EquipAxe_mat" || m.name == "CoolSword_mat (Instance)").Distinct().ToList();
            Assert.Equal(2, held.Count);
            foreach (var mat in held)
            {
                Assert.True(mat.shader.isSupported && mat.shader.name == "Custom/Creature", mat.name);
                // Both the axe and the sword must carry the same four gloss values after
                // equipping.
                Assert.Equal((1f, 0.7f, 0.9f, 1f), (mat.GetFloat("_UseGlossmap"), mat.GetFloat("_MetalGloss"), mat.GetFloat("_Glossiness"), mat.GetFloat("_Metallic")));
            }
        }

        [Fact]
        public void WeaponTrailOnAPinkAdditiveShaderIsReboundAndProbed()
        {
            // The entry is turned off again in finally so later tests run without trail probe
            // output.
            ConfigEntry<bool> probe = Plugin.Instance.Config.Bind("Diagnostics", "Trail Probe", false);
            try
            {
                probe.Value = true;
                // One extra frame lets the trail's Start run, which is where the probe logs.
                string o = Run("equip CoolSword") + Run("frames 1");
                Assert.Contains("[TrailRebind] 'Legacy Shaders/Particles/Additive' on mat 'CoolTrail_mat (Instance)' rebound from broken instance", o);
                Assert.Contains("had _TintColor=(1.000,0.300,0.300,1.000) → neutralized", o);
                Assert.Contains("[TrailProbe] MeleeWeaponTrail.Start  go='/Player/attach/trail'  trailMaterial='CoolTrail_mat'", o);
                var trail = Materials("CoolTrail_mat (Instance)").Last();
                Assert.True(trail.shader.isSupported);
                // The pink tint is replaced by neutral grey at half alpha.
                Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0.5f), trail.GetColor("_TintColor"));
            }
            finally { probe.Value = false; }
        }

        [Fact]
        public void SwingRunsTheRegisteredSwingProbes()
        {
            // Swing_mat uses the error shader, and the axe's attack trigger effect points at
            // SwingFX, so a swing spawns that material through EffectList.Create.
            _host.WriteBundle("SwingTest/swingtest", "bundle swingtest\nmaterial Swing_mat\n  shader Hidden/InternalErrorShader\n" +
                "prefab SwingFX\n  component ParticleSystem\n  renderer ParticleSystemRenderer Swing_mat\n" +
                "prefab SwingAxe\n  component ItemDrop m_itemData.m_shared.m_itemType=OneHandedWeapon; m_itemData.m_shared.m_attack.m_triggerEffect.m_effectPrefabs.0.m_prefab=SwingFX\n");
            Run("loadbundle SwingTest/swingtest file prefabs");
            Run("equip SwingAxe");
            string o = Run("swing");
            Assert.Contains("[SwingProbe] EffectList.Create spawned error-shader material: mat='Swing_mat'", o);
            Assert.Contains("[SwingProbe2-Scene] scan #1/4 hook=DoMeleeAttack", o);
            Assert.Contains("[SwingProbe2] heartbeat #2/8 hook=OnAttackTrigger", o);
            Assert.Contains("[SwingProbe2-Window] window #1/2 OPEN", o);
            // The window closes when it reaches its 30-frame cap, so running 31 frames is enough
            // to log the close.
            Assert.Contains("[SwingProbe2-Window] window #1 CLOSED at frame cap (30)", Run("frames 31"));
        }

        [Fact]
        public void PeriodicSweepAppliesAnEditedRuleFile()
        {
            _host.WithRules("PeriodicTest.txt", "[forcetransparent]\nmat:CoolBench_mat\n", () =>
            {
                // Before the periodic sweep, the rule has not been applied yet, so alpha is still
                // 1.
                Assert.All(Materials("CoolBench_mat (Instance)"), m => Assert.Equal(1f, m.color.a));
                // Advancing game time far enough starts a periodic sweep, which takes in the
                // edited rule file.
                Assert.Contains("[SweepStart] trigger='periodic'", Run("seconds 601"));
                AssertInvisible("CoolBench_mat");
            });
        }

        [Fact]
        public void HiddenRenderersStayOffUnderTheirPrefab()
        {
            _host.WithRules("HideTest.txt", "[prefab]\nCoolTorch\n[hiderenderer]\nmat:CoolSpark_mat\n", () =>
            {
                Assert.Contains("[HideRenderer] 'flames' — ancestor match + [hiderenderer] mat rule → disabled.", _host.Sweep());
                Run("equip CoolTorch");
                var flames = Player.m_localPlayer.GetComponentsInChildren<ParticleSystemRenderer>(true).Single(r => r.sharedMaterial.name.StartsWith("CoolSpark_mat"));
                Assert.False(flames.enabled);
                // Turning the renderer back on by hand checks that the plugin turns it off again
                // within one frame.
                flames.enabled = true;
                Run("frames 1");
                Assert.False(flames.enabled);
            });
        }

        [Fact]
        public void StartupRescueReenablesParticleRenderersHiddenBeforeInit()
        {
            // A world whose first scene has no fallback shader (the example mod's main bundle is missing): the
            // transparent-only sweep hides the lantern's glow, and the full init at the main scene detaches it.
            var output = ChildHost.Run(new[] { "--plugin", "ShaderHelperForMac" }, f => f.EndsWith("coolmod_assets"), copy =>
            {
                string worldFile = Path.Combine(copy, "valheim_Data", "world.txt");
                // Every mod entry except the lantern is removed from the copied world file.
                File.WriteAllLines(worldFile, File.ReadAllLines(worldFile).Where(l => !l.Contains(" Cool") || l.Contains("CoolLantern")));
                // This rule on the copy hides the lantern's glow during the early transparent-only
                // sweep.
                File.AppendAllText(Path.Combine(copy, "BepInEx", "config", "ShaderHelperForMac", "ExampleMod.txt"), "\n[prefab]\nCoolLantern\n[hiderenderer]\nmat:CoolLanternGlow_mat\n");
            }, "quit\n");

            int noFallback = output.IndexOf("No fallback shader found — transparent-only sweep running", StringComparison.Ordinal);
            int hidden = output.IndexOf("[HideRenderer] 'glow'", StringComparison.Ordinal);
            int rescued = output.IndexOf("[StartupRescue] Detached KeepRendererDisabled from 2 ParticleSystemRenderer(s)", StringComparison.Ordinal);
            // All three messages must appear in order: no-fallback sweep, then hiding, then
            // rescue. The full output is the failure message.
            Assert.True(noFallback >= 0 && hidden > noFallback && rescued > hidden, output);
        }
    }
}
