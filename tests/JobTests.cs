using System;
using System.IO;
using Xunit;

public class JobTests
{
    private static string Run(string directory, params string[] commands)
    {
        StringWriter output = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(output);
        try
        {
            using (Host host = new Host(directory))
            {
                foreach (string command in commands) host.Execute(command);
            }
        }
        finally
        {
            Console.SetOut(old);
        }
        return output.ToString();
    }

    [Fact]
    public void LoaderInstallsPluginAndWritesDiagnosticsSetting()
    {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string output = Run(directory);
        Assert.Contains("BoplYoutubeTools 1.0.0 loaded. G toggles the panel.", output);
        Assert.Contains("Diagnostics = false", File.ReadAllText(Path.Combine(directory, "veltanor.bopl.youtubetools.cfg")));
        Assert.Contains("Callbacks left: 0", output);
    }

    [Fact]
    public void GreenKeyingDrawsPlayersOnGreenAndHidesHud()
    {
        string output = Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), "scene level", "start", "g", "frames 60", "click Green Screen", "frames 1", "print");
        Assert.Contains("Main Camera: clear SolidColor 00FF00FF; draws Player1/Body", output);
        Assert.DoesNotContain("Background/Sky", output.Substring(output.IndexOf("Main Camera:")));
        Assert.Contains("HUD: HUD off AbilityCanvas off WinnerTriangleCanvas on Results on", output);
        Assert.DoesNotContain("rolled back: no", output);
    }
}
