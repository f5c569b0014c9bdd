using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ShaderHelperForMac.Diagnostics;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    // `matdump` command handler.
    //
    // Handle() reads the CLI argument layout, scans every LIVE material project-wide,
    // and emits an aligned per-slot dump block via MatDump.EmitMatDumpBlock. Each
    // dump line goes to the log, and also to a StreamWriter when --save is used.
    // `matdump --diff <labelA> <labelB>` compares two previously saved dumps instead.
    internal static class MatDumpCommand
    {
        // injected-command handler for `matdump <MatName> [--save=<label>]` — dumps
        // every shader property slot, keywords and provenance state for every LIVE
        // material whose stripped name (setup-stage instance suffix removed) equals
        // <MatName>, project-wide. --save=<label> additionally writes the same dump to
        // BepInEx/config/ShaderHelperForMac/matdump/<label>.txt (overwrite-on-same-label).
        internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            // args[0] and args[1] are the command word and the "matdump" subcommand, so at least
            // three entries are needed before a material name or --diff flag exists.
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: shaderhelper matdump <MatName> [--save=<label>]");
                args.Context.AddString("       shaderhelper matdump --diff <labelA> <labelB>");
                args.Context.AddString("Dumps every shader property slot + keywords + provenance state for state comparison between sessions.");
                args.Context.AddString("Saved dumps live in BepInEx/config/ShaderHelperForMac/matdump/<label>.txt.");
                return;
            }
            // --diff short-circuit: `matdump --diff <labelA> <labelB>` reads the two
            // previously saved dumps (matdump/<label>.txt) and prints the report.
            // No live scan, no MatName positional consumed.
            if (args[2].Equals("--diff", StringComparison.OrdinalIgnoreCase))
            {
                // --diff needs both labels at args[3] and args[4]; with only one, the usage line
                // is printed and nothing is read.
                if (args.Length < 5)
                {
                    args.Context.AddString("Usage: shaderhelper matdump --diff <labelA> <labelB>");
                    return;
                }
                string diffLabelA = args[3];
                string diffLabelB = args[4];
                string diffReport = MatDump.RunMatDumpDiff(diffLabelA, diffLabelB);
                args.Context.AddString(diffReport);
                return;
            }
            // The query is stripped the same way as live material names, so passing "Foo
            // (Instance)" still matches materials whose stripped name is "Foo".
            string matName = Plugin.StripInstancePublic(args[2]);
            string? label = null;
            // Only the first --save= argument counts; later ones and any other extra arguments are
            // ignored.
            for (int i = 3; i < args.Length; i++)
            {
                if (args[i].StartsWith("--save=", StringComparison.OrdinalIgnoreCase))
                {
                    label = args[i].Substring("--save=".Length);
                    break;
                }
            }
            // Every dump line is fanned out to each sink in this list, so the log stays first and
            // the file writer, when present, is appended after it.
            var emitLines = new List<Action<string>>
            {
                s => Plugin.Log.LogInfo(s),
            };
            StreamWriter? writer = null;
            string? savePath = null;
            if (label != null)
            {
                try
                {
                    string safeLabel = MatDump.SanitizeMatDumpLabel(label);
                    string dirPath = Path.Combine(Plugin.ConfigDir, "matdump");
                    Directory.CreateDirectory(dirPath);
                    savePath = Path.Combine(dirPath, safeLabel + ".txt");
                    writer = new StreamWriter(savePath, append: false, encoding: Encoding.UTF8);
                    // Capture into a local non-null binding so the lambda can use it under
                    // C# 8 non-nullable-reference rules (the `writer` local is declared as
                    // `StreamWriter?` because the --save branch may not run).
                    StreamWriter writerRef = writer;
                    // The writer is added only after the file opened, so a failure before this
                    // point leaves the log as the only sink.
                    emitLines.Add(s => writerRef.WriteLine(s));
                    Plugin.Log.LogInfo($"[MatDump] saving to '{savePath}' (label='{safeLabel}')");
                }
                catch (Exception ex)
                {
                    // When --save=<label> is supplied but the file path is invalid
                    // (path traversal, permission denied, disk full, etc.), log a warning
                    // and fall back to log-only emission. The label has already been
                    // sanitized inside the try; if sanitization itself is what throws
                    // (e.g. empty label), we still degrade rather than propagate.
                    Plugin.Log.LogWarning($"[MatDump] failed to open save file for label '{label}': {ex.GetType().Name}: {ex.Message} — continuing with log-only emission.");
                    args.Context.AddString($"ShaderHelperForMac: matdump save failed ({ex.GetType().Name}); dump was still emitted to the log.");
                    // If the file opened but a later step threw, the half-open writer is disposed
                    // here so the file handle is not held after the command returns.
                    writer?.Dispose();
                    writer = null;
                    // The dump now goes to the log alone, so the closing message names no file.
                    savePath = null;
                    // The list is rebuilt rather than trimmed, so no lambda that points at a
                    // disposed writer can remain.
                    emitLines = new List<Action<string>>
                    {
                        s => Plugin.Log.LogInfo(s),
                    };
                }
            }
            int matches = 0;
            // The finally block flushes and closes the file even when a material dump throws, so a
            // partial dump is still kept on disk.
            try
            {
                foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (mat == null) continue;
                    if (mat.shader == null) continue;
                    // The plugin's own replacement materials are skipped so they never show up in
                    // a dump under a game material's name.
                    if (mat == Plugin._transparentMat) continue;
                    if (mat == Plugin._fallbackMat) continue;
                    string stripped = Plugin.StripInstancePublic(mat.name);
                    if (!stripped.Equals(matName, StringComparison.OrdinalIgnoreCase)) continue;
                    matches++;
                    // The stripped query name is passed, not mat.name, so every block for the same
                    // query carries the same label.
                    MatDump.EmitMatDumpBlock(mat, matName, emitLines);
                }
            }
            finally
            {
                if (writer != null)
                {
                    writer.Flush();
                }
                writer?.Dispose();
            }
            // This check runs after the writer is closed, so the empty file can be deleted without
            // a sharing conflict.
            if (matches == 0)
            {
                // No matching material — emit a clean zero-match report and clean
                // up any pre-created empty dump file rather than writing header-only
                // noise. Path-cleanup is best-effort.
                if (savePath != null)
                {
                    try
                    {
                        // The dump file is removed only when nothing matched, so a label that
                        // found no material leaves no file behind.
                        if (File.Exists(savePath)) File.Delete(savePath);
                    }
                    catch
                    {
                        // ignored — best-effort cleanup
                    }
                }
                args.Context.AddString($"ShaderHelperForMac: matdump '{matName}' — matches=0 (no live material with that name). See BepInEx/LogOutput.log.");
                return;
            }
            if (savePath != null)
            {
                args.Context.AddString($"ShaderHelperForMac: matdump '{matName}' — dumped {matches} material(s) to log and to matdump/{Path.GetFileName(savePath)}.");
            }
            else
            {
                args.Context.AddString($"ShaderHelperForMac: matdump '{matName}' — dumped {matches} material(s). See BepInEx/LogOutput.log for [MatDump] lines.");
            }
        }
    }
}
