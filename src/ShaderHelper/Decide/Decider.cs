/*
 * Maps one material row and facts about its bound shader to a Decision: a verdict, the source and
 * bound names and, for rebinds, a target shader. Vanilla materials are judged against a harvested
 * baseline of material-to-shader pairs. Mod materials start from the authored shader and branch on
 * the renderer kinds recorded for the material. In each method the checks run in a fixed order and
 * the first match returns. Rebinds in ByKind's branches go through ToTarget or OnTarget. Mod
 * readings ending in CopyChanged, AmbiguousName, KindUnknown or KindConflict get a second pass in
 * SameNameFallback.
 */
using System.Collections.Generic;
using System.Linq;
using ShaderHelper.Apply;
using ShaderHelper.Facts;
using UnityEngine;

namespace ShaderHelper.Decide;

/// <summary>Table: row + its facts -> Decision.</summary>
internal static class Decider
{
    internal const string PieceShader = "Custom/Piece";
    internal const string CreatureShader = "Custom/Creature";
    /// <summary>
    /// Fallback target for transparent or particle materials on placeholder shaders whose authored
    /// shader has no target of its own.
    /// </summary>
    private const string ParticleDefaultTarget = "Legacy Shaders/Particles/Additive";
    private const string EnginePrefix = "Hidden/";
    internal const string PlayerShader = "Custom/Player";
    /// <summary>
    /// TransparentOnPink treats a render queue of 3000 or more as transparent: 3000 qualifies, 2999
    /// does not.
    /// </summary>
    private const int TransparentQueue = 3000;

    /// <summary>Row + lookups -> Decision.</summary>
    internal static Decision Decide(in MaterialRow row)
    {
        if (!VanillaBaseline.IsVanillaMaterial(row.Base))
        {
            return DecideModMaterial(in row);
        }
        return DecideVanillaName(in row);
    }

    /// <summary>Vanilla material: its own name plus the harvested baseline.</summary>
    private static Decision DecideVanillaName(in MaterialRow row)
    {
        string authored;                                  // name of the harvested shader this reading must pair with
        System.Collections.Generic.List<ShippedRow> rows;
        // For an ambiguous base name, a material ShaderWriter reports as written is left alone if
        // its bound shader is the one assigned for that name. Otherwise the baseline rows for this
        // bound name supply the authored shader, and with no such rows the material is judged as a
        // mod material.
        if (VanillaBaseline.IsAmbiguous(row.Base))
        {
            if (ShaderWriter.WasWritten(row.Id) && AuthoredShader.IsAssigned(row.Base, row.Bound.GetInstanceID()))
            {
                return new Decision(Verdict.AlreadyCorrect, row.BoundName, row.BoundName, default);
            }
            if (!VanillaBaseline.TryGetRowsOn(row.Base, row.BoundName, out rows))
            {
                return AmbiguousAsMod(in row);
            }
            authored = rows[0].Shader;
        }
        else if (VanillaBaseline.TryGetPair(row.Base, out authored))
        {
            // The bound name differs from the baseline pair: an Allow entry in Cases for this
            // material, pair and bound name accepts it as is; otherwise KeepBoundShader decides.
            if (!SameName(row.BoundName, authored))
            {
                if (Cases.TryGet(row.Base, authored, row.BoundName, out Case caseDecision)
                    && caseDecision.Decision == CaseDecision.Allow)
                {
                    return new Decision(Verdict.CaseAllowed, authored, row.BoundName, default);
                }
                return KeepBoundShader(in row, authored);
            }
            // The result is not checked; CommonBundle treats a null or empty list as having no
            // common bundle.
            VanillaBaseline.TryGetRows(row.Base, out rows);
        }
        else
        {
            return new Decision(Verdict.VanillaUnpaired, null, row.BoundName, default);
        }

        // The target is looked up for the authored name, passing the bundle that every baseline
        // row shares, or null when the rows differ.
        if (!Targets.TryGetForSource(authored, CommonBundle(rows), out Target target))
        {
            return new Decision(Verdict.TargetRefused, authored, row.BoundName, default);
        }
        int boundId = row.Bound.GetInstanceID();
        // The bound shader is the target or a known Valheim shader, so only properties can be off:
        // a null diff from VanillaState means nothing to change, and any text becomes
        // PropertyDrift.
        if (boundId == target.InstanceId || VanillaShaders.IsHarvested(boundId) || ValheimPrefabShaders.IsProven(boundId))
        {
            string diff = VanillaState.Diff(row.Mat, row.Bound, rows);
            return new Decision(diff == null ? Verdict.AlreadyCorrect : Verdict.PropertyDrift, authored, row.BoundName, target, diff);
        }
        // Bound by name to some other shader: VanillaNameDrift when the target is proven,
        // VanillaBehaviorProven otherwise; neither verdict is in Verdicts.WouldWrite.
        return new Decision(ProvenVanillaTarget(authored, target) ? Verdict.VanillaNameDrift : Verdict.VanillaBehaviorProven, authored, row.BoundName, target);
    }

    /// <summary>Bound shader differs from the cache's pair: keep it, copy Valheim's own, or rebind by name.</summary>
    private static Decision KeepBoundShader(in MaterialRow row, string cacheShader)
    {
        // The order is: an assigned authored shader is kept, then a copy of Valheim's own material
        // is tried, then a rebind by the bound name, and only when none applies does
        // VanillaPairFallback run.
        int boundId = row.Bound.GetInstanceID();
        if (AuthoredShader.IsAssigned(row.Base, boundId))
        {
            return new Decision(Verdict.AlreadyCorrect, row.BoundName, row.BoundName, default, $"cache pairs '{cacheShader}'");
        }
        if (TryVanillaCopy(in row, cacheShader, boundId, out Decision copy))
        {
            return copy;
        }
        // A rebind by bound name needs a bound shader not already known from Valheim and a proven
        // target by that name other than the bound shader itself; if any of this fails, the cache
        // pair is tried instead.
        if (VanillaShaders.IsHarvested(boundId) || ValheimPrefabShaders.IsProven(boundId)
            || !Targets.TryGet(row.BoundName, out Target target) || target.InstanceId == boundId
            || !ProvenVanillaTarget(row.BoundName, target))
        {
            return VanillaPairFallback(in row, cacheShader, boundId);
        }
        return new Decision(Verdict.VanillaNameRebind, row.BoundName, row.BoundName, target, $"cache pairs '{cacheShader}'");
    }

    /// <summary>Source and prefab targets are proven; a structural one only where a Valheim prefab proves it.</summary>
    internal static bool ProvenVanillaTarget(string shaderName, Target t)
    {
        return t.Tier == TargetTier.Source || t.Tier == TargetTier.Prefab
            || (t.Tier == TargetTier.Structural && ValheimPrefabShaders.ProvesTarget(shaderName, t.InstanceId));
    }

    /// <summary>
    /// Returns the bundle shared by every row, or null for null, empty or mixed input; for example,
    /// bundles a, a give a, while a, b give null.
    /// </summary>
    private static string CommonBundle(List<ShippedRow> rows)
    {
        if (rows == null || rows.Count == 0)
        {
            return null;
        }
        string bundle = rows[0].SourceBundle;
        foreach (ShippedRow row in rows)
        {
            if (!string.Equals(row.SourceBundle, bundle, System.StringComparison.Ordinal))
            {
                return null;
            }
        }
        return bundle;
    }

    /// <summary>Mod material: the AuthoredShader chain, then the rule order.</summary>
    private static Decision DecideModMaterial(in MaterialRow row)
    {
        return SameNameFallback(in row, ModRule(in row));
    }

    private static Decision ModRule(in MaterialRow row)
    {
        // AuthoredShader.Get resolves the authored shader name into authored; only the Known
        // status continues.
        AuthoredStatus status = AuthoredShader.Get(row.Id, row.Base, row.Copy, out string authored);
        if (status == AuthoredStatus.AmbiguousName)
        {
            return new Decision(Verdict.AmbiguousName, null, row.BoundName, default);
        }
        if (status != AuthoredStatus.Known)
        {
            return new Decision(Verdict.AuthoredUnknown, null, row.BoundName, default);
        }

        bool driftRecorded = false;
        // A copied material whose bound name differs from the authored one is CopyChanged at once,
        // unless its bound shader is the one assigned for the base name. In that case the kind
        // rules still run, but only an AlreadyCorrect result is kept.
        if (row.Copy && !SameName(row.BoundName, authored))
        {
            if (!AuthoredShader.IsAssigned(row.Base, row.Bound.GetInstanceID()))
            {
                return new Decision(Verdict.CopyChanged, authored, row.BoundName, default);
            }
            driftRecorded = true;
        }

        Decision d = ByKind(in row, authored);
        if (!driftRecorded || d.Verdict == Verdict.AlreadyCorrect)
        {
            return d;
        }
        return new Decision(Verdict.CopyChanged, authored, row.BoundName, default);
    }

    private static Decision ByKind(in MaterialRow row, string authored)
    {
        // Renderer kinds are flags. A material seen on both mesh and particle renderers takes the
        // particle rule with meshToo set, except an equipment material authored for Custom/Piece,
        // which is a KindConflict.
        RendererKind kinds = RendererKinds.Get(row.Id);
        bool mesh = (kinds & RendererKind.Mesh) != 0;
        bool particle = (kinds & RendererKind.Particle) != 0;

        if (mesh && particle)
        {
            if (SameName(authored, PieceShader) && EquipmentMaterials.Contains(row.Id, row.Base, row.Copy))
            {
                return new Decision(Verdict.KindConflict, authored, row.BoundName, default);
            }
            return ParticleRule(in row, authored, meshToo: true);
        }
        if (mesh)
        {
            return MeshRule(in row, authored);
        }
        if (particle)
        {
            return ParticleRule(in row, authored, meshToo: false);
        }
        return ArmorOrUnknown(in row, authored);
    }

    private static Decision ArmorOrUnknown(in MaterialRow row, string authored)
    {
        // Armor goes to Custom/Player only when its authored shader is outside the vanilla
        // baseline and is either no Unity built-in or a built-in that MissingBuiltIn reports.
        if (ArmorMaterials.Contains(row.Id, row.Base, row.Copy) && !VanillaBaseline.ShaderNames.Contains(authored)
            && (!UnityBuiltIns.ShaderNames.Contains(authored) || MissingBuiltIn(in row, authored)))
        {
            return ToTarget(in row, authored, PlayerShader, Verdict.ArmorToPlayer);
        }
        return TransparentGlowOrUnknown(in row, authored);
    }

    private static Decision ToPassThrough(in MaterialRow row, string authored)
    {
        if (!PassThroughTarget.TryGet(out Target target))
        {
            return new Decision(Verdict.TargetRefused, authored, row.BoundName, default);
        }
        return OnTarget(in row, authored, target, Verdict.ImageEffectPassThrough);
    }

    private static bool IsPinkImageEffect(in MaterialRow row, string authored)
    {
        // A pass-through needs all of these: a non-empty authored name on a mod material used only
        // for camera blits, with no renderer kind and no vanilla, shipped, built-in or error
        // shader name. The material must also be bound by that same name to a placeholder shader
        // that is not known from Valheim.
        if (string.IsNullOrEmpty(authored) || VanillaBaseline.IsVanillaMaterial(row.Base)
            || !CameraMaterials.IsBlit(row.Id) || RendererKinds.Get(row.Id) != RendererKind.None)
        {
            return false;
        }
        if (VanillaBaseline.ShaderNames.Contains(authored) || VanillaBaseline.ShippedShaderNames.Contains(authored))
        {
            return false;
        }
        if (UnityBuiltIns.ShaderNames.Contains(authored) || SameName(authored, UnityBuiltIns.ErrorShaderName))
        {
            return false;
        }
        if (!SameName(row.BoundName, authored))
        {
            return false;
        }
        int boundId = row.Bound.GetInstanceID();
        if (VanillaShaders.IsHarvested(boundId) || ValheimPrefabShaders.IsProven(boundId))
        {
            return false;
        }
        return ShaderStructure.IsPlaceholder(row.Bound);
    }

    private static bool MissingBuiltIn(in MaterialRow row, string authored)
    {
        // True for a Unity built-in outside the baseline with no target, when the bound shader is
        // the one assigned for the base name or is a same-named placeholder.
        return UnityBuiltIns.ShaderNames.Contains(authored) && !VanillaBaseline.ShaderNames.Contains(authored)
            && !Targets.TryGet(authored, out _)
            && (AuthoredShader.IsAssigned(row.Base, row.Bound.GetInstanceID()) || (SameName(row.BoundName, authored) && ShaderStructure.IsPlaceholder(row.Bound)));
    }

    private static Decision MeshRule(in MaterialRow row, string authored)
    {
        // Equipment authored for Custom/Piece goes to Custom/Creature, unless it is also recorded
        // as a piece material, which is a conflict.
        if (SameName(authored, PieceShader) && EquipmentMaterials.Contains(row.Id, row.Base, row.Copy))
        {
            if (PieceMaterials.Contains(row.Id, row.Base, row.Copy))
            {
                return new Decision(Verdict.KindConflict, authored, row.BoundName, default);
            }
            return ToTarget(in row, authored, CreatureShader, Verdict.EquipmentPieceToCreature);
        }
        // A target under the authored name wins unless its particle pair is strict. A strict pair,
        // or a non-strict pair with no target by that name, rebinds to the pair's second name; for
        // example, "Particles/Standard Unlit" always goes to "Particles/Standard Unlit2".
        string second = ExactPair(authored, out bool strictOnly);
        if (!strictOnly && Targets.TryGet(authored, out Target target))
        {
            return OnTarget(in row, authored, target, Verdict.MeshRebind);
        }
        if (second != null)
        {
            return ToTarget(in row, authored, second, Verdict.ParticlePairRebind);
        }
        // Vanilla names, and built-ins that MissingBuiltIn does not cover, are refused rather than
        // sent to a fallback.
        if (VanillaBaseline.ShaderNames.Contains(authored) || (UnityBuiltIns.ShaderNames.Contains(authored) && !MissingBuiltIn(in row, authored)))
        {
            return new Decision(Verdict.TargetRefused, authored, row.BoundName, default);
        }
        int boundId = row.Bound.GetInstanceID();
        // A shader assigned for this base name stays, except Custom/Creature or Custom/Piece,
        // which continue to the fallbacks below.
        if (AuthoredShader.IsAssigned(row.Base, boundId) && !SameName(row.BoundName, CreatureShader) && !SameName(row.BoundName, PieceShader))
        {
            return new Decision(Verdict.AlreadyCorrect, authored, row.BoundName, default);
        }
        // Only a same-named bound shader is checked with PropertyMatch; if the name it returns is
        // the first of a strict pair, the pair's second name is used.
        string richer = SameName(row.BoundName, authored) ? PropertyMatch.Find(row.Bound, row.BoundName) : null;
        if (richer != null)
        {
            return ToTarget(in row, authored, Preferred(richer), Verdict.PropertyMatchRebind);
        }
        // Piece materials go to Custom/Piece, or to Custom/Creature if they are also equipment;
        // all other materials go to Custom/Creature.
        if (PieceMaterials.Contains(row.Id, row.Base, row.Copy))
        {
            return MeshFallback(in row, authored, EquipmentMaterials.Contains(row.Id, row.Base, row.Copy) ? CreatureShader : PieceShader,
                EquipmentMaterials.Contains(row.Id, row.Base, row.Copy) ? Verdict.MeshFallbackCreature : Verdict.MeshFallbackPiece);
        }
        return MeshFallback(in row, authored, CreatureShader, Verdict.MeshFallbackCreature);
    }

    private static Decision MeshFallback(in MaterialRow row, string authored, string target, Verdict write)
    {
        // A transparent material on a placeholder shader gets the additive particle shader instead
        // of the mesh target.
        if (TransparentOnPink(in row, authored))
        {
            return ToTarget(in row, authored, ParticleDefaultTarget, Verdict.ParticleDefault);
        }
        return ToTarget(in row, authored, target, write);
    }

    private static Decision ParticleRule(in MaterialRow row, string authored, bool meshToo)
    {
        string second = ExactPair(authored, out bool strictOnly);
        if (!strictOnly && Targets.TryGet(authored, out Target target))
        {
            return OnTarget(in row, authored, target, Verdict.ParticleRebind);
        }
        if (second != null)
        {
            return ToTarget(in row, authored, second, Verdict.ParticlePairRebind);
        }
        // Left undecided: no name, a Hidden/ engine shader, or a vanilla name that is also an
        // authored vanilla name or is bound by that name to a shader that is not an unused
        // placeholder copy.
        if (string.IsNullOrEmpty(authored) || authored.StartsWith(EnginePrefix, System.StringComparison.OrdinalIgnoreCase)
            || (VanillaBaseline.ShaderNames.Contains(authored)
                && (VanillaBaseline.AuthoredShaderNames.Contains(authored) || (SameName(row.BoundName, authored) && !UnusedNameCopy(row.Bound)))))
        {
            return new Decision(Verdict.ParticleUndecided, authored, row.BoundName, default);
        }
        Decision d = ToTarget(in row, authored, ParticleDefaultTarget, Verdict.ParticleDefault);
        // The default's result is returned only when the bound shader already is the default, or
        // when it has the authored name and, for mixed mesh and particle use, is a placeholder;
        // any other case stays undecided.
        if (d.Verdict == Verdict.AlreadyCorrect)
        {
            return d;
        }
        if (SameName(row.BoundName, authored))
        {
            // meshToo: a named mesh family could be the real shader, so the upgrade waits for the structural proof
            if (!meshToo || ShaderStructure.IsPlaceholder(row.Bound))
            {
                return d;
            }
        }
        return new Decision(Verdict.ParticleUndecided, authored, row.BoundName, default);
    }

    private static bool UnusedNameCopy(Shader bound)
    {
        // A placeholder shader with no harvested or prefab-proven identity.
        return ShaderStructure.IsPlaceholder(bound) && !VanillaShaders.IsHarvested(bound.GetInstanceID()) && !ValheimPrefabShaders.IsProven(bound.GetInstanceID());
    }

    private static Decision ToTarget(in MaterialRow row, string authored, string targetName, Verdict write)
    {
        if (!Targets.TryGet(targetName, out Target target))
        {
            return new Decision(Verdict.TargetRefused, authored, row.BoundName, default);
        }
        return OnTarget(in row, authored, target, write);
    }

    private static Decision OnTarget(in MaterialRow row, string authored, Target t, Verdict write)
    {
        // Rebinding to the shader already bound is reported as AlreadyCorrect; the comparison uses
        // instance ids, not names.
        return new Decision(row.Bound.GetInstanceID() == t.InstanceId ? Verdict.AlreadyCorrect : write, authored, row.BoundName, t);
    }

    private static bool SameName(string left, string right)
    {
        return string.Equals(left, right, System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool TransparentOnPink(in MaterialRow row, string authored)
    {
        if (string.IsNullOrEmpty(authored) || authored.StartsWith(EnginePrefix, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (VanillaBaseline.ShaderNames.Contains(authored)
            || (UnityBuiltIns.ShaderNames.Contains(authored) && !MissingBuiltIn(in row, authored)))
        {
            return false;
        }
        // For example, a material at queue 3000 on a same-named placeholder qualifies; at queue
        // 2450, or on a non-placeholder shader, it does not.
        return SameName(row.BoundName, authored) && row.Mat.renderQueue >= TransparentQueue && ShaderStructure.IsPlaceholder(row.Bound);
    }

    private static Decision TransparentGlowOrUnknown(in MaterialRow row, string authored)
    {
        if (AuthoredShader.IsAssigned(row.Base, row.Bound.GetInstanceID()))
        {
            return new Decision(Verdict.AlreadyCorrect, authored, row.BoundName, default);   // mod-pinned visual intent
        }
        if (IsPinkImageEffect(in row, authored))
        {
            return ToPassThrough(in row, authored);
        }
        if (!TransparentOnPink(in row, authored))
        {
            return new Decision(Verdict.KindUnknown, authored, row.BoundName, default);
        }
        return ToTarget(in row, authored, ParticleDefaultTarget, Verdict.ParticleDefault);
    }

    private static string ExactPair(string authored, out bool strict)
    {
        // Sets strict and returns the second name of the first pair whose first name matches
        // case-insensitively; otherwise returns null with strict false.
        strict = false;
        if (string.IsNullOrEmpty(authored))
        {
            return null;
        }
        foreach ((string First, string Second, bool Strict) in _particlePairs)
        {
            if (SameName(First, authored))
            {
                strict = Strict;
                return Second;
            }
        }
        return null;
    }

    private static string Preferred(string name)
    {
        string second = ExactPair(name, out bool strictOnly);
        // Only strict pair names are mapped: "Particles/Standard Unlit" becomes
        // "Particles/Standard Unlit2", while the non-strict soft additive name and all other names
        // pass through unchanged.
        return strictOnly ? second : name;
    }

    private static Decision SameNameFallback(in MaterialRow row, Decision d)
    {
        // Only these four verdicts get a second look; every other result passes through unchanged.
        if (d.Verdict != Verdict.CopyChanged && d.Verdict != Verdict.AmbiguousName && d.Verdict != Verdict.KindUnknown
            && d.Verdict != Verdict.KindConflict)
        {
            return d;
        }
        string name = Preferred(row.BoundName);
        if (!Targets.TryGet(name, out Target target))
        {
            return d;
        }
        int boundId = row.Bound.GetInstanceID();
        // Already bound to that target: AlreadyCorrect only if the shader assigned for the base
        // name maps through Preferred to the bound name; otherwise the original verdict stands.
        if (boundId == target.InstanceId)
        {
            return AuthoredShader.TryGetAssigned(row.Base, boundId, out string authoredShader)
                && SameName(Preferred(authoredShader), row.BoundName)
                ? new Decision(Verdict.AlreadyCorrect, row.BoundName, row.BoundName, target) : d;
        }

        if (VanillaShaders.IsHarvested(boundId) || ValheimPrefabShaders.IsProven(boundId))
        {
            return d;
        }

        // A move to the strict pair is skipped when the bound name's own target is this very
        // shader.
        if (!SameName(name, row.BoundName)
            && Targets.TryGet(row.BoundName, out Target oldTarget)
            && oldTarget.InstanceId == boundId)
        {
            return d;
        }

        if (SameName(row.BoundName, PieceShader) && EquipmentMaterials.Contains(row.Id, row.Base, row.Copy))
        {
            return d;
        }

        // Only placeholder shaders are replaced.
        if (!ShaderStructure.IsPlaceholder(row.Bound))
        {
            return d;
        }

        // SameNameRebind keeps the bound name, AuthoredNameRebind moves to its strict pair, and
        // Detail records the replaced verdict, for example "was KindUnknown".
        return new Decision(SameName(name, row.BoundName) ? Verdict.SameNameRebind : Verdict.AuthoredNameRebind,
            row.BoundName, row.BoundName, target, $"was {d.Verdict}");
    }

    private static bool TryVanillaCopy(in MaterialRow row, string cacheShader, int boundId, out Decision d)
    {
        d = default;
        // Valheim's own shader is copied only when the bound shader is not itself Valheim's, and
        // the base name has a Valheim material whose shader carries the cache pair name and
        // differs from the bound shader. That shader must also be harvested or prefab-proven, and
        // the main textures must match.
        if (VanillaShaders.IsHarvested(boundId) || ValheimPrefabShaders.IsProven(boundId))
        {
            return false;
        }
        if (!ValheimMaterials.TryGet(row.Base, out Material vanilla))
        {
            return false;
        }
        Shader valheim = vanilla.shader;
        int valheimId = valheim.GetInstanceID();
        if (!SameName(ShaderHelper.Facts.Names.Shader(valheim.name), cacheShader) || valheimId == boundId)
        {
            return false;
        }
        if (!VanillaShaders.IsHarvested(valheimId) && !ValheimPrefabShaders.ProvesTarget(cacheShader, valheimId))
        {
            return false;   // structural Piece/Creature stubs must not turn into targets here
        }
        if (!VanillaCopyTest.SameMainTexture(row.Mat, row.Id, vanilla))
        {
            return false;
        }
        // A harvested shader ranks as Source tier, a prefab-proven one as Prefab.
        TargetTier tier = VanillaShaders.IsHarvested(valheimId) ? TargetTier.Source : TargetTier.Prefab;
        d = new Decision(Verdict.VanillaCopy, cacheShader, row.BoundName,
            new Target(valheim, valheimId, tier, 1),
            $"copy of Valheim's '{row.Base}'");
        return true;
    }

    private static Decision VanillaPairFallback(in MaterialRow row, string cacheShader, int boundId)
    {
        // Discrepancy is returned whenever a guard below fails.
        var original = new Decision(Verdict.Discrepancy, cacheShader, row.BoundName, default);
        if (VanillaShaders.IsHarvested(boundId) || ValheimPrefabShaders.IsProven(boundId))
        {
            return original;
        }
        if (ValheimPrefabShaders.IsValheimMaterial(row.Id, row.Base, row.Copy))
        {
            return original;
        }
        if (Targets.TryGet(row.BoundName, out Target typed) && typed.InstanceId == boundId)
        {
            return original;
        }
        VanillaBaseline.TryGetRows(row.Base, out List<ShippedRow> rows);
        // The rebind needs a proven target for the cache pair, looked up with the bundle that all
        // baseline rows share.
        if (!Targets.TryGetForSource(cacheShader, CommonBundle(rows), out Target target)
            || !ProvenVanillaTarget(cacheShader, target))
        {
            return original;
        }
        if (SameName(cacheShader, PieceShader) && EquipmentMaterials.Contains(row.Id, row.Base, row.Copy))
        {
            return original;
        }
        return new Decision(Verdict.VanillaPairRebind, cacheShader, row.BoundName, target,
            $"cache pairs '{cacheShader}'");
    }

    private static Decision AmbiguousAsMod(in MaterialRow row)
    {
        // For ambiguous vanilla names with no baseline row for the bound name: unless the bound
        // shader or the material is Valheim's, the bound name is run through the mod kind rules as
        // if it were the authored name.
        Decision d = new Decision(Verdict.Ambiguous, null, row.BoundName, default);
        int boundId = row.Bound.GetInstanceID();
        if (VanillaShaders.IsHarvested(boundId) || ValheimPrefabShaders.IsProven(boundId))
        {
            return d;
        }
        if (ValheimPrefabShaders.IsValheimMaterial(row.Id, row.Base, row.Copy))
        {
            return d;
        }
        Decision mod = SameNameFallback(in row, ByKind(in row, row.BoundName));
        // The mod reading is kept only when it writes or confirms the current shader; anything
        // else reports Ambiguous.
        if (!Verdicts.WouldWrite(mod.Verdict) && mod.Verdict != Verdict.AlreadyCorrect)
        {
            return d;
        }
        return mod;
    }

    // ordered: the first match wins
    private static readonly (string First, string Second, bool Strict)[] _particlePairs =
    {
        ("Particles/Standard Unlit", "Particles/Standard Unlit2", true),
        ("Legacy Shaders/Particles/Additive (Soft)", "Legacy Shaders/Particles/Additive", false),
    };
}
