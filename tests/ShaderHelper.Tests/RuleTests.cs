/*
 * Builds materials inside each test and runs them through MaterialRows, Decider and ShaderWriter
 * against the shaders the shared host has loaded, checking the verdict each gets and which writes
 * the writer refuses. Every material made here is destroyed in a finally block.
 */
using System.Linq;
using ShaderHelper.Apply;
using ShaderHelper.Decide;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using ShaderHelper.Scan;
using UnityEngine;
using Xunit;

namespace ShaderHelper.Tests
{
    /// <summary>The decision and write rules, run on materials made here against the facts of the last pass.</summary>
    [Collection("host")]
    public sealed class RuleTests
    {
        /// <summary>
        /// The fixture is taken only so the host is up before the rules run; it is not stored.
        /// </summary>
        public RuleTests(HostFixture host) { }

        /// <summary>
        /// A shader name can be loaded twice, once supported and once not, so the lookup matches
        /// both the name and the support flag.
        /// </summary>
        static Shader Loaded(string name, bool supported) =>
            Resources.FindObjectsOfTypeAll<Shader>().First(s => s.name == name && s.isSupported == supported);

        static MaterialRow Row(Material m)
        {
            // Fails the test when no row can be built, so callers always get one.
            Assert.True(MaterialRows.TryBuild(m, new Report(), out var row));
            return row;
        }

        [Fact]
        public void VanillaNamedMaterialIsCorrectDriftedOrOnATwin()
        {
            var onVanilla = new Material(Loaded("Custom/Creature", true)) { name = "SwordIron_mat (Instance)" };
            // Same supported shader, but queue 2450 where 2000 is expected, which must be reported
            // as drift with both queues.
            var drifted = new Material(onVanilla.shader) { name = "SwordIron_mat (Instance)", renderQueue = 2450 };
            // A game material name on the unsupported copy of the same shader.
            var onTwin = new Material(Loaded("Custom/Creature", false)) { name = "SwordIron_mat (Instance)" };
            try
            {
                Assert.Equal(Verdict.AlreadyCorrect, Decider.Decide(Row(onVanilla)).Verdict);
                var drift = Decider.Decide(Row(drifted));
                Assert.Equal(Verdict.PropertyDrift, drift.Verdict);
                Assert.Equal("queue 2000->2450", drift.Detail);
                Assert.Equal(Verdict.VanillaNameDrift, Decider.Decide(Row(onTwin)).Verdict);
            }
            finally { Object.Destroy(onVanilla); Object.Destroy(drifted); Object.Destroy(onTwin); }
        }

        [Fact]
        public void WriterRechecksItsGuardsAtWriteTime()
        {
            var lit = Loaded("CoolMod/Lit", false);
            // The TryGet results are not checked; the test relies on both targets existing.
            Targets.TryGet("Custom/Creature", out var creature);
            Targets.TryGet("Custom/Piece", out var piece);
            var made = new System.Collections.Generic.List<Material>();
            WriteOutcome Write(string name, Verdict verdict, Target target, int queue = 2000, bool changeFirst = false)
            {
                // Every probe starts on the unsupported CoolMod/Lit with its texture only in
                // _BaseMap, borrowed from the torch material's _MainTex.
                var m = new Material(lit) { name = name, renderQueue = queue };
                m.SetTexture("_BaseMap", HostFixture.Material("CoolTorch_mat").GetTexture("_MainTex"));
                made.Add(m);
                var row = Row(m);
                if (changeFirst) m.shader = piece.Shader;   // another mod moved it since the read
                // The decision is built by hand, so only the writer's own guards decide the
                // outcome.
                return ShaderWriter.Consider(in row, new Decision(verdict, lit.name, lit.name, target));
            }
            try
            {
                // An out-of-scope verdict, a game material name, equipment sent to the piece
                // shader, a shader changed since the row was read, and a transparent queue of 3000
                // must each be refused.
                Assert.Equal(WriteOutcome.NotInScope, Write("CoolProbe_mat", Verdict.KindUnknown, creature));
                Assert.Equal(WriteOutcome.RefusedVanillaName, Write("WoodWall_mat (Instance)", Verdict.MeshFallbackPiece, piece));
                Assert.Equal(WriteOutcome.RefusedEquipmentToPiece, Write("CoolSword_mat (Instance)", Verdict.MeshFallbackPiece, piece));
                Assert.Equal(WriteOutcome.RefusedChanged, Write("CoolProbe_mat", Verdict.MeshFallbackCreature, creature, changeFirst: true));
                Assert.Equal(WriteOutcome.RefusedTransparent, Write("CoolProbe_mat", Verdict.MeshFallbackCreature, creature, queue: 3000));
                // No refused write may have moved the shader: each is still on lit, or on the
                // piece shader the changeFirst case set itself.
                Assert.All(made, m => Assert.True(m.shader == lit || m.shader == piece.Shader));

                Assert.Equal(WriteOutcome.Written, Write("CoolProbe_mat", Verdict.MeshFallbackCreature, creature));
                // The allowed write puts the creature shader on the material and copies _BaseMap
                // into _MainTex, whose texture name shows it came from the torch.
                Assert.Same(creature.Shader, made[^1].shader);
                Assert.Equal("CoolTorch_d", made[^1].GetTexture("_MainTex").name);
            }
            finally { made.ForEach(Object.Destroy); }
        }
    }
}
