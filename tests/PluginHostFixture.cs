// Test helper shared by both test projects: one host session running a plugin for the whole test run.
namespace Host.Tests
{
    /// <summary>One host session for the whole run: Harmony patches and the engine's registry are process-wide.</summary>
    public abstract class PluginHostFixture : System.IDisposable
    {
        protected PluginHostFixture(string plugin)
        {
            Session = HostSession.Start(plugin, echo: false);
            StartOutput = Session.TakeOutput();
        }

        public HostSession Session { get; }

        /// <summary>What the plugin printed from its Awake through the world load.</summary>
        public string StartOutput { get; }

        public void Dispose() => Session.End();
    }
}
