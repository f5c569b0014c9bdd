/*
 * Plugin entry point: on load it publishes its logger and instance for the rest of the code, loads
 * the vanilla baseline, then applies the assembly's Harmony patches through ResilientPatcher. Each
 * frame it ticks the hitch watchdog.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using ShaderHelper.Patches;

namespace ShaderHelper
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class ShaderHelperPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "aaa.jalvalix.shaderhelperformac";
        public const string PluginName = "ShaderHelperForMac";
        public const string PluginVersion = "4.0.1";

        internal static ManualLogSource Log;
        /// <summary>
        /// Hosts the evaluator's coroutines; Evaluator drops a pass request while this is null.
        /// </summary>
        internal static ShaderHelperPlugin Instance;

        Harmony _harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Loaded before patches are applied; Evaluator decides nothing while the baseline is
            // not loaded.
            VanillaBaseline.Load(Log);

            // The plugin GUID doubles as the Harmony id.
            _harmony = new Harmony(PluginGuid);
            ResilientPatcher.ApplyAll(_harmony, typeof(ShaderHelperPlugin).Assembly, Log);
        }

        void Update()
        {
            // Ticks every frame; an exception here is swallowed so it cannot break Update.
            try { HitchWatchdog.Tick(); } catch (System.Exception) { }
        }
    }
}
