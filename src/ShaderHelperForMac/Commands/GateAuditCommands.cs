using System;

namespace ShaderHelperForMac.Commands
{
    // SKELETON: to be written by the commands work.
    internal static class GateAuditCommands
    {
        internal static void HandlePink(Plugin instance, Terminal.ConsoleEventArgs args) => throw new NotImplementedException();
        internal static void HandleNearby(Plugin instance, Terminal.ConsoleEventArgs args) => throw new NotImplementedException();
        internal static void HandleCheckVanilla(Plugin instance, Terminal.ConsoleEventArgs args) => throw new NotImplementedException();
        internal static void HandleExplain(Plugin instance, Terminal.ConsoleEventArgs args) => throw new NotImplementedException();
        internal static void HandleCheckRedesign(Plugin instance, Terminal.ConsoleEventArgs args) => throw new NotImplementedException();
    }

    internal static class FallbackChainCommand { internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args) => throw new NotImplementedException(); }
    internal static class BindProbeCommand { internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args) => throw new NotImplementedException(); }
    internal static class CaptureVanillaCommand { internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args) => throw new NotImplementedException(); }
}
