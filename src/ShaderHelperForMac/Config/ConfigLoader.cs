using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ShaderHelperForMac.Replacement;

namespace ShaderHelperForMac.Config
{
    /// <summary>
    /// Parses the per-mod and system rule .txt files into rule sets and creates the default system
    /// files. ReloadConfigFiles builds everything into a ConfigSnapshot and then assigns the
    /// snapshot's collections to the Plugin fields.
    /// </summary>
    internal static class ConfigLoader
    {
        // ── Config parsing ────────────────────────────────────────────────────────

        // Double-quote aware whitespace tokenizer for useshader entries.
        // Splits on spaces and tabs EXCEPT inside double-quoted spans. A `"`
        // flips the in-quote state and is consumed (not appended); a run of
        // token chars lands in the current token. Empty `""` yields a zero-char
        // token that still counts toward the count >= 2 guard but then fails the
        // empty-token check. An unterminated quote is recovered gracefully — the
        // in-progress token is flushed and a WARN surfaces the parse-intent miss.
        private static List<string> TokenizeUseShaderEntry(string entry)
        {
            // Only the first two tokens are the material and shader names; every later token is a
            // property or keyword override. An entry that is null or empty gives zero tokens, and
            // the caller's count < 2 guard drops it.
            List<string> tokens = new List<string>();
            if (string.IsNullOrEmpty(entry)) return tokens;

            StringBuilder current = new StringBuilder();
            bool inQuote = false;
            bool tokenStarted = false;

            for (int i = 0; i < entry.Length; i++)
            {
                char c = entry[i];
                if (c == '"')
                {
                    // A quote can open or close in the middle of a token, so ab"c d"e gives the
                    // single token abc de.
                    inQuote = !inQuote;
                    // Marking the token as started here keeps an empty "" pair as a real
                    // zero-length token rather than dropping it.
                    tokenStarted = true;
                    continue;
                }
                // Spaces and tabs are the only separators, and only outside quotes. Runs of them
                // produce no empty tokens because a token is flushed only once it has started.
                if (!inQuote && (c == ' ' || c == '\t'))
                {
                    if (tokenStarted)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                        tokenStarted = false;
                    }
                    continue;
                }
                current.Append(c);
                tokenStarted = true;
            }

            // Flushes the last token, because the loop only emits a token when it meets a
            // separator.
            if (tokenStarted)
                tokens.Add(current.ToString());

            if (inQuote)
                Plugin.Log.LogWarning(
                    $"[useshader] entry '{entry}': unterminated double-quoted span — " +
                    "closing quote missing. The partial token was taken as-is; fix the " +
                    "trailing quote in the per-mod txt and re-reload.");

            return tokens;
        }

        // ── Config file management ────────────────────────────────────────────────

        internal static void EnsureConfigFiles()
        {
            // CreateDirectory does nothing if the folder already exists, so this is safe to call
            // on every start.
            Directory.CreateDirectory(Plugin.ConfigDir);

            string transparentPath = Path.Combine(Plugin.ConfigDir, Plugin.UseTransparentShaderFile);
            // Each default file is written only when it is missing, so a user's edited file is
            // never overwritten.
            if (!File.Exists(transparentPath))
                File.WriteAllText(transparentPath,
                    "# Materials made transparent (invisible) by ShaderHelperForMac.\n" +
                    "# Three line formats (all case-insensitive, one per line):\n" +
                    "#\n" +
                    "#   DllName              — all unsupported materials from this mod DLL\n" +
                    "#   mat:MaterialName     — one specific material by exact name\n" +
                    "#   suffix:TW            — all materials whose name ends with this suffix\n" +
                    "#\n" +
                    "# Examples:\n" +
                    "# mat:smoke_TW\n" +
                    "# suffix:_vfx\n" +
                    "# DarkWoodFurnitures\n" +
                    "#\n");

            string fallbackPath = Path.Combine(Plugin.ConfigDir, Plugin.UseFallbackShaderFile);
            if (!File.Exists(fallbackPath))
                File.WriteAllText(fallbackPath,
                    "# Materials given the fallback shader by ShaderHelperForMac.\n" +
                    "# Three line formats (all case-insensitive, one per line):\n" +
                    "#\n" +
                    "#   DllName              — all unsupported materials from this mod DLL\n" +
                    "#   mat:MaterialName     — one specific material by exact name\n" +
                    "#   suffix:TW            — all materials whose name ends with this suffix\n" +
                    "#\n" +
                    "# Examples:\n" +
                    "# suffix:TW\n" +
                    "# mat:rocksTW\n" +
                    "# Warfare\n" +
                    "#\n");

            string originalPath = Path.Combine(Plugin.ConfigDir, Plugin.UseOriginalShaderFile);
            if (!File.Exists(originalPath))
                File.WriteAllText(originalPath,
                    "# Mods listed here will be left completely untouched (shaders not changed).\n" +
                    "# Use when a per-mod config defaults the mod to fallback or transparent\n" +
                    "# but you want this specific install left as-is.\n" +
                    "#\n" +
                    "# One DLL name per line (without the .dll extension), case-insensitive.\n" +
                    "# Lines starting with # are comments.\n" +
                    "#\n");
        }

        // Find the first position in `line` where an inline comment starts, defined
        // as a `#` that is preceded by a space or tab. Returns the index of that
        // whitespace character (caller trims trailing whitespace), or -1 if no inline
        // comment was found. Full-line comments (leading `#`) are handled by the
        // callers' "if line starts with `#` skip" check, not here.
        internal static int IndexOfInlineComment(string line)
        {
            // Starts at 1 because a # at index 0 is a full-line comment that callers have already
            // skipped. A # glued to text, as in a#b, is part of the name and not a comment.
            for (int i = 1; i < line.Length; i++)
            {
                if (line[i] == '#' && (line[i - 1] == ' ' || line[i - 1] == '\t'))
                    return i - 1;
            }
            return -1;
        }

        // Strips one layer of straight double quotes (U+0022) when a token starts
        // and ends with one occurrence. Lets config authors write names containing
        // spaces (e.g. `mat:"Legacy Shaders/Particles/Additive"`) without breaking
        // the existing rule-line grammar. Strings without the full quote-pair pass
        // through unchanged, so unquoted values like `mat:smoke_TW` aren't mangled.
        internal static string StripSurroundingQuotes(string token)
        {
            // The length check keeps a lone " of length 1 from counting as both the opening and
            // the closing quote. Only one layer is removed, so ""x"" becomes "x".
            if (token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"')
                return token.Substring(1, token.Length - 2);
            return token;
        }

        /// <summary>
        /// Sorts one already trimmed, non-comment line into one of three targets: a mat: exact
        /// name, a suffix: tail, or otherwise a whole DLL name. Prefix matching is
        /// case-insensitive. Duplicate names collapse in the HashSets, but duplicate suffixes are
        /// kept in the list.
        /// </summary>
        internal static void ParseRuleLine(string line,
                                            HashSet<string> dlls,
                                            HashSet<string> matNames,
                                            List<string> matSuffixes)
        {
            // Strip an inline comment if present.
            int commentStart = IndexOfInlineComment(line);
            if (commentStart >= 0)
                line = line.Substring(0, commentStart).TrimEnd(System.Array.Empty<char>());
            // A line that was only an inline comment becomes empty here and adds nothing.
            if (line.Length == 0) return;

            if (line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                matNames.Add(StripSurroundingQuotes(line.Substring(4).Trim()));
            else if (line.StartsWith("suffix:", StringComparison.OrdinalIgnoreCase))
                matSuffixes.Add(StripSurroundingQuotes(line.Substring(7).Trim()));
            else
                dlls.Add(line);
        }

        /// <summary>
        /// Same grammar as ParseRuleLine. A bare line here goes into a prefix set instead of a DLL
        /// set.
        /// </summary>
        internal static void ParseForceRuleLine(string line,
                                                 HashSet<string> prefixSet,
                                                 HashSet<string> forceMatNames,
                                                 List<string> forceMatSuffixes)
        {
            // Inline-comment strip — see ParseRuleLine.
            int commentStart = IndexOfInlineComment(line);
            if (commentStart >= 0)
                line = line.Substring(0, commentStart).TrimEnd(System.Array.Empty<char>());
            if (line.Length == 0) return;

            if (line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                forceMatNames.Add(StripSurroundingQuotes(line.Substring(4).Trim()));
            else if (line.StartsWith("suffix:", StringComparison.OrdinalIgnoreCase))
                forceMatSuffixes.Add(StripSurroundingQuotes(line.Substring(7).Trim()));
            else
                prefixSet.Add(line);
        }

        /// <summary>
        /// This method and LoadConfigFileInto have the same body. A missing file is not an error
        /// and adds no rules.
        /// </summary>
        internal static void LoadConfigFile(string filename,
                                             HashSet<string> dlls,
                                             HashSet<string> matNames,
                                             List<string> matSuffixes)
        {
            string path = Path.Combine(Plugin.ConfigDir, filename);
            if (!File.Exists(path)) return;

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Full-line comments are tested after Trim, so an indented # line is still
                // skipped.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                ParseRuleLine(line, dlls, matNames, matSuffixes);
            }
        }

        internal static void LoadConfigFileInto(string filename,
                                                 HashSet<string> dlls,
                                                 HashSet<string> matNames,
                                                 List<string> matSuffixes)
        {
            string path = Path.Combine(Plugin.ConfigDir, filename);
            if (!File.Exists(path)) return;

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                ParseRuleLine(line, dlls, matNames, matSuffixes);
            }
        }

        /// <summary>
        /// Reads one per-mod file into snap. The file's base name, without .txt, is the DLL name
        /// used by [default] and by the declared-in tracker. Lines before the first section header,
        /// and lines under an unknown section, match no case and are ignored.
        /// </summary>
        internal static void LoadModFileInto(string filePath, ConfigSnapshot snap)
        {
            string dllName = Path.GetFileNameWithoutExtension(filePath);

            // Declared-in tracker. Called after every `mat:` rule is added to snap so the
            // startup veto log can name the source .txt next to each colliding entry.
            // Key = material name (case-insensitive), value = the set of DLL base names
            // whose .txt declared a rule for that material in any category.
            void TrackOwningTxt(string matName)
            {
                if (string.IsNullOrEmpty(matName)) return;
                if (!snap.MatNameToOwningTxts.TryGetValue(matName, out HashSet<string> owners))
                {
                    owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    snap.MatNameToOwningTxts[matName] = owners;
                }
                owners.Add(dllName);
            }

            string currentSection = string.Empty;

            foreach (string raw in File.ReadAllLines(filePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names are compared after ToLowerInvariant, so [FallBack] works.
                    // Spaces inside the brackets are not trimmed, so [ fallback ] matches no
                    // section.
                    currentSection = line.Substring(1, line.Length - 2).ToLowerInvariant();
                    continue;
                }

                switch (currentSection)
                {
                    case "default":
                        // Only the exact words transparent, original and fallback are used. Any
                        // other value under [default] is ignored, and this file's DLL can be
                        // placed in more than one of these sets.
                        if (line.Equals("transparent", StringComparison.OrdinalIgnoreCase))
                            snap.UseTransparentDlls.Add(dllName);
                        else if (line.Equals("original", StringComparison.OrdinalIgnoreCase))
                            snap.UseOriginalDlls.Add(dllName);
                        else if (line.Equals("fallback", StringComparison.OrdinalIgnoreCase))
                            snap.UseFallbackDlls.Add(dllName);
                        break;
                    case "fallback":
                        ParseRuleLine(line, snap.UseFallbackDlls,
                                      snap.FallbackMatNames, snap.FallbackMatSuffixes);
                        // ParseRuleLine has already stored the rule. The name is parsed a second
                        // time here only to feed the tracker, using the same comment strip and
                        // quote strip so the tracked key equals the stored key.
                        if (line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                        {
                            int fbCommentPos = IndexOfInlineComment(line);
                            string matField = (fbCommentPos >= 0
                                ? line.Substring(0, fbCommentPos).TrimEnd(System.Array.Empty<char>())
                                : line);
                            TrackOwningTxt(StripSurroundingQuotes(matField.Substring(4).Trim()));
                        }
                        break;
                    case "transparent":
                        ParseRuleLine(line, snap.UseTransparentDlls,
                                      snap.TransparentMatNames, snap.TransparentMatSuffixes);
                        if (line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                        {
                            int btCommentPos = IndexOfInlineComment(line);
                            string matField = (btCommentPos >= 0
                                ? line.Substring(0, btCommentPos).TrimEnd(System.Array.Empty<char>())
                                : line);
                            TrackOwningTxt(StripSurroundingQuotes(matField.Substring(4).Trim()));
                        }
                        break;
                    case "original":
                    {
                        int orCommentPos = IndexOfInlineComment(line);
                        if (orCommentPos >= 0)
                            line = line.Substring(0, orCommentPos).TrimEnd(System.Array.Empty<char>());
                        // This section strips comments itself because it does not use
                        // ParseRuleLine.
                        if (line.Length == 0) break;
                        if (line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                        {
                            string matName = StripSurroundingQuotes(line.Substring(4).Trim());
                            snap.OriginalMatNames.Add(matName);
                            TrackOwningTxt(matName);
                        }
                        else if (!line.StartsWith("suffix:", StringComparison.OrdinalIgnoreCase))
                            snap.UseOriginalDlls.Add(line);
                        break;
                    }
                    case "forcefallback":
                    {
                        ParseForceRuleLine(line, snap.ForceFallbackPrefixSet,
                                           snap.ForceFallbackMatNames, snap.ForceFallbackMatSuffixes);
                        // Track owning txt for the startup veto log. Reuse the same
                        // inline-comment strip the rest of the mat: path applies, so
                        // a rule line with a trailing `# note` does not feed the note
                        // into the tracker.
                        if (line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                        {
                            int fcCommentPos = IndexOfInlineComment(line);
                            string matField = (fcCommentPos >= 0
                                ? line.Substring(0, fcCommentPos).TrimEnd(System.Array.Empty<char>())
                                : line);
                            string matName = StripSurroundingQuotes(matField.Substring(4).Trim());
                            // A force mat: rule counts as hard, so the veto log reports it as
                            // still firing.
                            snap.HardRuleNames.Add(matName);
                            TrackOwningTxt(matName);
                        }
                        break;
                    }
                    case "forcetransparent":
                    {
                        ParseForceRuleLine(line, snap.ForceTransparentPrefixSet,
                                           snap.ForceTransparentMatNames, snap.ForceTransparentMatSuffixes);
                        if (line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                        {
                            int ftCommentPos = IndexOfInlineComment(line);
                            string matField = (ftCommentPos >= 0
                                ? line.Substring(0, ftCommentPos).TrimEnd(System.Array.Empty<char>())
                                : line);
                            string matName = StripSurroundingQuotes(matField.Substring(4).Trim());
                            snap.HardRuleNames.Add(matName);
                            TrackOwningTxt(matName);
                        }
                        break;
                    }
                    case "useshader":
                    {
                        // Inline-comment strip — a useshader entry may end with `# why I need this`,
                        // which would otherwise be misread as the target shader name.
                        int usCommentPos = IndexOfInlineComment(line);
                        if (usCommentPos >= 0)
                            line = line.Substring(0, usCommentPos).TrimEnd(System.Array.Empty<char>());
                        if (line.Length == 0) break;
                        // The mat: prefix is optional here. Without it, the whole line is
                        // tokenized, and the first token is the material name.
                        string usBody = line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase)
                            ? line.Substring(4).Trim()
                            : line;
                        // Single tokenizer handles mixed entries — `mat:"Glow Materials/Additive"
                        // Legacy/Particles/Additive` produces ["Glow Materials/Additive",
                        // "Legacy/Particles/Additive"], each token resolved independently.
                        List<string> tokens = TokenizeUseShaderEntry(usBody);
                        // Entries with fewer than two tokens are dropped without a warning. Only
                        // unterminated quotes and malformed override tokens are logged.
                        if (tokens.Count < 2) break;
                        string matName = tokens[0].Trim();
                        string shaderName = tokens[1].Trim();
                        if (matName.Length == 0 || shaderName.Length == 0) break;
                        // Keyed case-insensitively, so a later entry for the same material, even
                        // in another file, replaces the shader chosen by an earlier one.
                        snap.MatShaderOverrides[matName] = shaderName;
                        snap.HardRuleNames.Add(matName);
                        TrackOwningTxt(matName);

                        // Property-override tokens — every token after the mat-name and
                        // shader-name. `_NAME=value` pushes a tuple onto
                        // MatShaderPropertyOverrides; `_KEYWORD=on|off` pushes a tuple onto
                        // MatShaderKeywordOverrides. A later line for the same mat replaces
                        // the earlier lists, even with no tokens of its own.
                        snap.MatShaderPropertyOverrides.Remove(matName);
                        snap.MatShaderKeywordOverrides.Remove(matName);
                        if (tokens.Count > 2)
                        {
                            List<(string name, string value)> entries = new List<(string, string)>();
                            List<(string keyword, bool enable)> kwEntries = new List<(string, bool)>();
                            for (int ti = 2; ti < tokens.Count; ti++)
                            {
                                string tok = tokens[ti];
                                int eq = tok.IndexOf('=');
                                // Rejects a token with no =, with = first (empty name), or with =
                                // last (empty value). For example, =1 and _Color= are both
                                // skipped.
                                if (eq <= 0 || eq == tok.Length - 1)
                                {
                                    Plugin.Log.LogWarning(
                                        $"[useshader] mat:{matName} on shader '{shaderName}': malformed token '{tok}' " +
                                        "(expected `_PropertyName=Value` or `_KEYWORD=on/off`) — skipped.");
                                    continue;
                                }
                                // Only the first = splits the token, so _Tint=a=b gives the name
                                // _Tint and the value a=b.
                                string pName = tok.Substring(0, eq).Trim();
                                string pValue = tok.Substring(eq + 1).Trim();
                                if (pName.Length == 0 || pValue.Length == 0)
                                {
                                    Plugin.Log.LogWarning(
                                        $"[useshader] mat:{matName} on shader '{shaderName}': empty name or value in token '{tok}' — skipped.");
                                    continue;
                                }
                                // `on`/`off` (case-insensitive) map to shader keywords; everything
                                // else is a property value.
                                if (pValue.Equals("on", StringComparison.OrdinalIgnoreCase))
                                    kwEntries.Add((pName, true));
                                else if (pValue.Equals("off", StringComparison.OrdinalIgnoreCase))
                                    kwEntries.Add((pName, false));
                                else
                                    entries.Add((pName, pValue));
                            }
                            if (entries.Count > 0)
                                snap.MatShaderPropertyOverrides[matName] = entries;
                            if (kwEntries.Count > 0)
                                snap.MatShaderKeywordOverrides[matName] = kwEntries;
                        }
                        break;
                    }
                    case "prefab":
                    {
                        // Strip an inline `# comment` tail before adding so a comment
                        // doesn't get appended to the mod's root name.
                        int commentAt = IndexOfInlineComment(line);
                        // The root name is kept as written, apart from trimming. Quotes are not
                        // stripped here.
                        string namePart = (commentAt >= 0 ? line.Substring(0, commentAt) : line).Trim();
                        if (namePart.Length == 0) break;
                        snap.ModPrefabRootNames.Add(namePart);
                        break;
                    }
                    case "hiderenderer":
                        // Selective-hide rule. Strip an inline comment, then classify the
                        // trailing field as `mat:`/`suffix:`. Unlike the other rule sections
                        // these rules do NOT add to HardRuleNames / TrackOwningTxt.
                        {
                            int hrCommentAt = IndexOfInlineComment(line);
                            string hrBody = (hrCommentAt >= 0
                                ? line.Substring(0, hrCommentAt)
                                : line).TrimEnd(System.Array.Empty<char>());
                            // A line without a mat: or suffix: prefix is ignored in this section.
                            // Quotes around names are also kept as literal characters here.
                            if (hrBody.Length == 0) break;
                            if (hrBody.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                                snap.HideRendererMatNames.Add(hrBody.Substring(4).Trim());
                            else if (hrBody.StartsWith("suffix:", StringComparison.OrdinalIgnoreCase))
                                snap.HideRendererMatSuffixes.Add(hrBody.Substring(7).Trim());
                        }
                        break;
                }
            }
        }

        // Older per-mod loader that writes straight into the live Plugin rule sets.
        internal static void LoadModFile(string filePath)
        {
            string dllName = Path.GetFileNameWithoutExtension(filePath);
            string currentSection = string.Empty;

            foreach (string raw in File.ReadAllLines(filePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).ToLowerInvariant();
                    continue;
                }

                switch (currentSection)
                {
                    case "default":
                        if (line.Equals("fallback", StringComparison.OrdinalIgnoreCase))
                            Plugin._useFallbackDlls.Add(dllName);
                        else if (line.Equals("transparent", StringComparison.OrdinalIgnoreCase))
                            Plugin._useTransparentDlls.Add(dllName);
                        else if (line.Equals("original", StringComparison.OrdinalIgnoreCase))
                            Plugin._useOriginalDlls.Add(dllName);
                        break;
                    case "fallback":
                        ParseRuleLine(line, Plugin._useFallbackDlls,
                                      Plugin._fallbackMatNames, Plugin._fallbackMatSuffixes);
                        break;
                    case "transparent":
                        ParseRuleLine(line, Plugin._useTransparentDlls,
                                      Plugin._transparentMatNames, Plugin._transparentMatSuffixes);
                        break;
                    case "original":
                        // Here the mat: name is not comment-stripped or quote-stripped, unlike the
                        // snapshot loader.
                        if (line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase))
                            Plugin._originalMatNames.Add(line.Substring(4).Trim());
                        else if (!line.StartsWith("suffix:", StringComparison.OrdinalIgnoreCase))
                            Plugin._useOriginalDlls.Add(line);
                        break;
                    case "forcefallback":
                        ParseForceRuleLine(line, Plugin._forceFallbackPrefixSet,
                                           Plugin._forceFallbackMatNames, Plugin._forceFallbackMatSuffixes);
                        break;
                    case "forcetransparent":
                        ParseForceRuleLine(line, Plugin._forceTransparentPrefixSet,
                                           Plugin._forceTransparentMatNames, Plugin._forceTransparentMatSuffixes);
                        break;
                    case "useshader":
                    {
                        string usBody = line.StartsWith("mat:", StringComparison.OrdinalIgnoreCase)
                            ? line.Substring(4).Trim()
                            : line;
                        // This splits on plain whitespace, so quotes stay as literal characters,
                        // and any tokens after the shader name are ignored.
                        string[] parts = usBody.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 2) break;
                        string matName = parts[0].Trim();
                        string shaderName = parts[1].Trim();
                        if (matName.Length == 0 || shaderName.Length == 0) break;
                        Plugin._matShaderOverrides[matName] = shaderName;
                        break;
                    }
                    case "prefab":
                    {
                        int commentAt = IndexOfInlineComment(line);
                        string namePart = (commentAt >= 0 ? line.Substring(0, commentAt) : line).Trim();
                        if (namePart.Length > 0)
                            Plugin._modPrefabRootNames.Add(namePart);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every rule set from disk, publishes them to Plugin, clears the per-material
        /// caches, logs vanilla-name collisions, and then bumps the admission epoch. The epoch bump
        /// and sweep reset come last so the next sweep sees only the new rules.
        /// </summary>
        internal static void ReloadConfigFiles()
        {
            // Build into local sets, then swap atomically — avoids the Harmony
            // thread seeing empty sets between Clear and Add.
            ConfigSnapshot snap = new ConfigSnapshot();

            // Seed forceTransparentPrefixSet with the mandatory Particle/Legacy rule —
            // cannot be removed from any config file.
            snap.ForceTransparentPrefixSet.Add("Legacy Shaders/Particles/");

            // Load the three system files first, before the per-mod loop, so shared
            // defaults come first and per-mod rules are added on top of them.
            ConfigLoader.LoadConfigFileInto(Plugin.UseTransparentShaderFile,
                                       snap.UseTransparentDlls, snap.TransparentMatNames, snap.TransparentMatSuffixes);
            ConfigLoader.LoadConfigFileInto(Plugin.UseFallbackShaderFile,
                                       snap.UseFallbackDlls, snap.FallbackMatNames, snap.FallbackMatSuffixes);
            // mat: and suffix: lines in the use-original system file are parsed into these
            // throwaway collections, and only its DLL names reach the snapshot.
            HashSet<string> tmpOrigNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> tmpOrigSuffixes = new List<string>();
            ConfigLoader.LoadConfigFileInto(Plugin.UseOriginalShaderFile,
                                       snap.UseOriginalDlls, tmpOrigNames, tmpOrigSuffixes);
            // snap.UseOriginalDlls already populated by LoadConfigFileInto above

            // Walk every per-mod .txt. The three system files are skipped by full
            // filename: they were already parsed by the LoadConfigFileInto calls above
            // and must not be read again as per-mod files.
            HashSet<string> systemFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Plugin.UseTransparentShaderFile,
                Plugin.UseFallbackShaderFile,
                Plugin.UseOriginalShaderFile
            };
            // Files are read in the order GetFiles returns them. For the useshader dictionaries,
            // the file read last wins on a duplicate material name.
            foreach (string txt in Directory.GetFiles(Plugin.ConfigDir, "*.txt"))
            {
                // Compared by file name only and case-insensitively, matching the system-file
                // names however they are cased on disk.
                if (systemFileNames.Contains(Path.GetFileName(txt))) continue;
                ConfigLoader.LoadModFileInto(txt, snap);
            }

            // Collect every mat-targeting rule whose name is also a vanilla material
            // name (_baselineMatNames) so the load log can report the collision.
            //
            // Classification at log time:
            //   Hard   — in `snap.HardRuleNames` (force rules + useshader); still fires
            //            at sweep time via IsHardMatRule, log is FYI only.
            //   Soft   — everything else; INERT and needs a `[prefab]` scoping line or deletion.
            //   Declared — for each vetoed name, the `.txt` files named in
            //              `snap.MatNameToOwningTxts` are printed alongside.
            SortedSet<string> vetoedNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Adds a name when it is in the vanilla baseline. Suffix rules and [hiderenderer]
            // rules are never checked for collisions.
            void PromoteIfNonVanilla(string s)
            {
                if (Plugin._baselineMatNames.Contains(s))
                    vetoedNames.Add(s);
            }
            foreach (string s in snap.FallbackMatNames)         PromoteIfNonVanilla(s);
            foreach (string s in snap.TransparentMatNames)      PromoteIfNonVanilla(s);
            foreach (string s in snap.OriginalMatNames)         PromoteIfNonVanilla(s);
            foreach (string s in snap.ForceFallbackMatNames)    PromoteIfNonVanilla(s);
            foreach (string s in snap.ForceTransparentMatNames) PromoteIfNonVanilla(s);
            foreach (string s in snap.MatShaderOverrides.Keys)  PromoteIfNonVanilla(s);

            // Each field is replaced by reference one at a time, so a reader takes either the old
            // or the new collection for a given field. The snapshot must not be changed after this
            // point.
            Plugin._useTransparentDlls  = snap.UseTransparentDlls;
            Plugin._useFallbackDlls     = snap.UseFallbackDlls;
            Plugin._useOriginalDlls     = snap.UseOriginalDlls;
            Plugin._transparentMatNames = snap.TransparentMatNames;
            Plugin._fallbackMatNames    = snap.FallbackMatNames;
            Plugin._originalMatNames    = snap.OriginalMatNames;
            Plugin._transparentMatSuffixes = snap.TransparentMatSuffixes;
            Plugin._fallbackMatSuffixes    = snap.FallbackMatSuffixes;
            Plugin._forceFallbackMatNames    = snap.ForceFallbackMatNames;
            Plugin._forceFallbackMatSuffixes = snap.ForceFallbackMatSuffixes;
            Plugin._forceTransparentMatNames    = snap.ForceTransparentMatNames;
            Plugin._forceTransparentMatSuffixes = snap.ForceTransparentMatSuffixes;
            Plugin._forceFallbackPrefixSet      = snap.ForceFallbackPrefixSet;
            Plugin._forceTransparentPrefixSet   = snap.ForceTransparentPrefixSet;
            Plugin._matShaderOverrides          = snap.MatShaderOverrides;
            Plugin._matShaderPropertyOverrides  = snap.MatShaderPropertyOverrides;
            Plugin._matShaderKeywordOverrides   = snap.MatShaderKeywordOverrides;

            // Selective-hide rule sets. Assigned BEFORE BumpAdmissionEpoch so the next
            // sweep reads the reloaded hide-rule set rather than the previous one.
            Plugin._hideRendererMatNames    = snap.HideRendererMatNames;
            Plugin._hideRendererMatSuffixes = snap.HideRendererMatSuffixes;

            // Swap prefab-scoped root names, then wipe the per-mat caches so mats bound
            // to a now-removed root fall back to the blanket rule and mats bound to a
            // newly-added root resolve.
            lock (Plugin._modPrefabRootNames)
            {
                // Unlike the other fields, this one keeps the same instance and is refilled under
                // a lock on it. Code that locks the same object never sees a partly filled set.
                Plugin._modPrefabRootNames.Clear();
                foreach (string r in snap.ModPrefabRootNames) Plugin._modPrefabRootNames.Add(r);
            }
            // Cleared after the new rules are published, so any cached result is recomputed
            // against them.
            Plugin._prefabScopedModMatIds.Clear();
            ReplacementCore._processedMaterialIds.Clear();
            ReplacementCore._cachedShaderIdByMat.Clear();
            ReplacementCore._cacheEpochByMat.Clear();

            int vetoed = vetoedNames.Count;
            if (vetoed > 0)
            {
                int hardCount = 0, softCount = 0;
                foreach (string n in vetoedNames)
                {
                    // A name counts as hard if any file declared it in a force section or
                    // [useshader], even if another file also has a soft rule for it.
                    if (snap.HardRuleNames.Contains(n)) hardCount++;
                    else                                softCount++;
                }
                Plugin.Log.LogInfo($"Config: vetoed {vetoed} vanilla-name rule(s) " +
                             $"({hardCount} hard-rule veto(s) still firing via IsHardMatRule; " +
                             $"{softCount} soft-rule veto(s) inert).");
                // When ANY soft-rule veto remains, surface the remediation path explicitly.
                if (softCount > 0)
                {
                    Plugin.Log.LogInfo("Config: soft-rule remediation: add `[prefab] <RootName>` to the rule's .txt " +
                                 "file so it fires only inside that prefab's renderer hierarchy.");
                    Plugin.Log.LogInfo("Config:   To DISCOVER candidate <RootName> values for a mod:");
                    Plugin.Log.LogInfo("Config:     • `shaderhelper dumpprefabmap`           — every mod with prefab roots attributed");
                    Plugin.Log.LogInfo("Config:     • `shaderhelper modprefabs <ModName>`    — every prefab root attributed to one mod (DLL or BepInEx folder name)");
                    Plugin.Log.LogInfo("Config:   Or delete the rule entirely if it targeted a vanilla material by mistake.");
                }
                foreach (string n in vetoedNames)
                {
                    // Owner names are the base names of the .txt files that declared the
                    // material, sorted for a deterministic log.
                    string declaredAt = "";
                    // A name from the system files has no tracked owner, so its line carries no
                    // declared-in suffix.
                    if (snap.MatNameToOwningTxts.TryGetValue(n, out HashSet<string> owners) && owners.Count > 0)
                    {
                        List<string> ownerList = new List<string>(owners);
                        // The owner set is a HashSet with no fixed order, so it is sorted first to
                        // make repeated runs print the same line.
                        ownerList.Sort(StringComparer.OrdinalIgnoreCase); // determinism for log grep
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < ownerList.Count; i++)
                        {
                            if (i > 0) sb.Append(", ");
                            sb.Append(ownerList[i]).Append(".txt");
                        }
                        declaredAt = $"  (declared in: {sb})";
                    }

                    if (snap.HardRuleNames.Contains(n))
                    {
                        Plugin.Log.LogInfo($"  [Vetoed-hard]  mat:{n}{declaredAt}  " +
                                     "(vanilla-name collision on HARD rule — still fires at sweep time via IsHardMatRule, this log line is FYI only; rule is live)");
                    }
                    else
                    {
                        Plugin.Log.LogInfo($"  [Vetoed-soft]  mat:{n}{declaredAt}  " +
                                     "(vanilla-name collision on SOFT rule — rule is INERT; add `[prefab] <Root>` to scope via Lane 5 or delete the rule; see remediation lines above)");
                    }
                }
            }

            // The counts are read from the Plugin fields after the swap, so they describe what is
            // now live.
            Plugin.Log.LogDebug(
                $"Config loaded: {Plugin._useTransparentDlls.Count} transparent, " +
                $"{Plugin._useFallbackDlls.Count} fallback, " +
                $"{Plugin._useOriginalDlls.Count} original DLL(s); " +
                $"{Plugin._transparentMatNames.Count + Plugin._transparentMatSuffixes.Count} transparent mat rule(s), " +
                $"{Plugin._fallbackMatNames.Count + Plugin._fallbackMatSuffixes.Count} fallback mat rule(s); " +
                $"{Plugin._forceTransparentMatNames.Count + Plugin._forceTransparentMatSuffixes.Count} force-transparent mat rule(s), " +
                $"{Plugin._forceFallbackMatNames.Count + Plugin._forceFallbackMatSuffixes.Count} force-fallback mat rule(s); " +
                $"{Plugin._forceFallbackPrefixSet.Count} force-fallback prefix(es), " +
                $"{Plugin._forceTransparentPrefixSet.Count} force-transparent prefix(es); " +
                $"{Plugin._matShaderOverrides.Count} useshader override(s), " +
                $"{Plugin._matShaderPropertyOverrides.Count} property-override mat(s), " +
                $"{Plugin._matShaderKeywordOverrides.Count} keyword-override mat(s)."
            );
            foreach (KeyValuePair<string, string> kv in Plugin._matShaderOverrides)
                Plugin.Log.LogDebug($"  [useshader]  mat:{kv.Key}  →  {kv.Value}");

            // Setup check — `[hiderenderer]` is INERT without a `[prefab]` declared
            // somewhere; emit a WARN so the cause is visible, not a silent no-op.
            int hrTotal = Plugin._hideRendererMatNames.Count + Plugin._hideRendererMatSuffixes.Count;
            // Reads the live prefab set, which was refilled above, so prefab lines from any file
            // count.
            if (hrTotal > 0 && Plugin._modPrefabRootNames.Count == 0)
                Plugin.Log.LogWarning(
                    $"Config: {hrTotal} [hiderenderer] rule(s) loaded but no [prefab] declared — " +
                    "rules are INERT. Add at least one `[prefab] <ModRootName>` line to scope them " +
                    "via Lane 5; without that, the Lane-5 ancestor check can never match and no " +
                    "renderer will be disabled.");

            // Bump the admission epoch so cached decisions are re-evaluated against
            // the new rules.
            ReplacementCore.BumpAdmissionEpoch("ReloadConfigFiles");

            // Force the next periodic sweep to run against the new config and reset
            // the skip counter.
            Plugin._forceNextPeriodicSweep  = true;
            // Reset together with the force flag, so the forced sweep does not begin from an old
            // skip count.
            Plugin._consecutiveSweepSkips   = 0;
        }

        // ── Snapshot struct for atomic reload ─────────────────────────────────────

        internal sealed class ConfigSnapshot
        {
            /// <summary>
            /// Every field is readonly, so the collection references cannot change while the
            /// loaders fill their contents. Name and DLL sets compare case-insensitively, and
            /// suffix lists keep duplicates and the order in which they were read.
            /// </summary>
            public readonly HashSet<string> UseTransparentDlls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> UseFallbackDlls    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> UseOriginalDlls    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> TransparentMatNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> FallbackMatNames    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> OriginalMatNames    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string>    TransparentMatSuffixes = new List<string>();
            public readonly List<string>    FallbackMatSuffixes    = new List<string>();
            public readonly HashSet<string> ForceFallbackMatNames    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string>    ForceFallbackMatSuffixes = new List<string>();
            public readonly HashSet<string> ForceTransparentMatNames    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string>    ForceTransparentMatSuffixes = new List<string>();
            public readonly HashSet<string> ForceFallbackPrefixSet    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> ForceTransparentPrefixSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // mat: shader-by-name override map (case-insensitive name key → shader
            // name value). Populated by `[useshader]`-section lines in any per-mod .txt.
            public readonly Dictionary<string, string> MatShaderOverrides
                = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Per-mat shader-property overrides. Key = material name (case-insensitive);
            // value = list of (PropertyName, RawValue) tuples in declaration order.
            public readonly Dictionary<string, List<(string name, string value)>> MatShaderPropertyOverrides
                = new Dictionary<string, List<(string name, string value)>>(StringComparer.OrdinalIgnoreCase);
            // Shader keyword overrides. Key = material name (case-insensitive); value =
            // list of (keyword name, enable) tuples in declaration order. Parsed from
            // `[useshader]` tokens whose value is `on`/`off` (case-insensitive).
            public readonly Dictionary<string, List<(string keyword, bool enable)>> MatShaderKeywordOverrides
                = new Dictionary<string, List<(string keyword, bool enable)>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Root names from [prefab] lines in every file, merged into one set.
            /// </summary>
            public readonly HashSet<string> ModPrefabRootNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Material names declared by a hard rule: `[forcefallback]`/`[forcetransparent]`
            // mat: lines and `[useshader]` entries.
            public readonly HashSet<string> HardRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Selective-hide rule sets. Populated by LoadModFileInto only when the file's
            // current section is `hiderenderer`. Deliberately NOT tracked via
            // TrackOwningTxt or HardRuleNames. Assigned into Plugin._hideRendererMatNames /
            // _hideRendererMatSuffixes at the end of ReloadConfigFiles.
            public readonly HashSet<string> HideRendererMatNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string>    HideRendererMatSuffixes = new List<string>();
            // Declared-in reverse index: material name (case-insensitive) → set of owning
            // `.txt` base names. Populated by LoadModFileInto via TrackOwningTxt on every
            // mat: rule; the vanilla-name-collision pass in ReloadConfigFiles consumes it
            // to emit a `declared in: X.txt` suffix on each vetoed entry.
            public readonly Dictionary<string, HashSet<string>> MatNameToOwningTxts
                = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
