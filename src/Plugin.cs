/*
 * Starts the tools by passing the plugin logger and a Diagnostics setting, off by default, to
 * ToolsRuntime.Install.
 */
using BepInEx;
using BepInEx.Configuration;

namespace BoplYoutubeTools
{
    [BepInPlugin("veltanor.bopl.youtubetools", "BoplYoutubeTools", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Config.Bind returns any value already saved in the config file, otherwise false.
            ToolsRuntime.Install(
                Logger,
                Config.Bind("General", "Diagnostics", false, "Log scene, input and screen changes."));
        }
    }
}
