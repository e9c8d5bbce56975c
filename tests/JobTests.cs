using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    private static string NewDirectory()
    {
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    }

    /// <summary>Runs the host through typed commands, or actions that break the stand-ins' state.</summary>
    private static string Run(string directory, params object[] steps)
    {
        StringWriter output = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(output);
        try
        {
            using (Host host = new Host(directory))
            {
                foreach (object step in steps)
                {
                    if (step is Action action) action(); else host.Execute((string)step);
                }
            }
        }
        finally
        {
            Console.SetOut(old);
        }
        return output.ToString();
    }

    /// <summary>The printed lines that begin with start, in order.</summary>
    private static string[] Lines(string output, string start)
    {
        return output.Split('\n').Where(l => l.StartsWith(start)).ToArray();
    }

    private static string Last(string output, string start)
    {
        return Lines(output, start).Last();
    }

    [Fact]
    public void LoaderInstallsPluginAndWritesDiagnosticsSetting()
    {
        string directory = NewDirectory();
        string output = Run(directory);
        Assert.Contains("BoplYoutubeTools 1.0.0 loaded. G toggles the panel.", output);
        Assert.Contains("Diagnostics = false", File.ReadAllText(Path.Combine(directory, "veltanor.bopl.youtubetools.cfg")));
        Assert.Contains("Callbacks left: 0", output);
    }

    [Fact]
    public void GreenKeyingDrawsPlayersOnGreenHidesHudAndQuitRestores()
    {
        string output = Run(NewDirectory(), "scene level", "start", "g", "frames 60", "click Green Screen", "frames 1", "print");
        Assert.Equal("Main Camera: clear SolidColor 00FF00FF; draws Player1/Body[SlimeMaterial] Player1/Dash[AbilityMaterial] Dash/Smear[AbilityMaterial] Player1/Beam[AbilityMaterial] Beam/Hand[AbilityMaterial] Player1/MagnetGun[AbilityMaterial] MagnetGun/magnetTOPRen[AbilityMaterial] MagnetGun/magnetRen[AbilityMaterial] MagnetGun/batteryRen[AbilityMaterial] Player1/PlatformTransform[AbilityMaterial] Player2/Body[SlimeMaterial] Made platform[PlatformMaterial] Teleport[SlimeMaterial]; cover none", Last(output, "Main Camera:"));
        Assert.Equal("BackgroundCamera: clear SolidColor 2099EEFF; draws ; cover none", Last(output, "BackgroundCamera:"));
        Assert.Contains("HUD: HUD off AbilityCanvas off WinnerTriangleCanvas on Results on", output);
        Assert.DoesNotContain("rolled back: no", output);
        Assert.Contains("Callbacks left: 0, panel gone, hidden renderers 0, canvases off 0", output);
    }

    [Fact]
    public void GTogglesOncePerPressFromEitherSourceOnlyWhenFocused()
    {
        string output = Run(NewDirectory(), "scene menu", "frames 30", "gdown", "frames 40", "gup", "frames 5", "print",
            "unfocus", "g", "frames 40", "print", "focus", "g os", "frames 40", "print");
        string[] panels = Lines(output, "Panel:");
        Assert.StartsWith("Panel: active alpha 1.00", panels[0]);
        Assert.StartsWith("Panel: active alpha 1.00", panels[1]);
        Assert.StartsWith("Panel: inactive", panels[2]);
    }

    [Fact]
    public void PanelUsesDefaultFontUntilGameStyleAppearsAndCloseButtonCloses()
    {
        string output = Run(NewDirectory(), "style off", "scene menu", "g", "frames 60", "print", "style on", "frames 200", "print", "click Close", "frames 60", "print");
        string[] panels = Lines(output, "Panel:");
        Assert.EndsWith("heading font LiberationSans SDF", panels[0]);
        Assert.EndsWith("heading font en_se_de_fr_it_es", panels[1]);
        Assert.StartsWith("Panel: inactive", panels[2]);
    }

    [Theory]
    [InlineData(false, "scene menu")]
    [InlineData(false, "pause")]
    [InlineData(false, "stop")]
    [InlineData(false, "online")]
    [InlineData(true, "online", "start")]
    public void KeyButtonsWorkOnlyInARunningRound(bool keyable, params string[] state)
    {
        string output = Run(NewDirectory(), new object[] { "scene level", "start", "g", "frames 60", "online off", "stop" }.Concat(state).Concat(new object[] { "frames 2", "click Green Screen", "frames 1", "print" }).ToArray());
        Assert.Equal(keyable ? "  Green Screen: art 00BB00FF check 28C828FF border FFFFFFFF" : "  Green Screen: art 858585FF check 595959FF border FFFFFFFF", Last(output, "  Green Screen:"));
        Assert.Equal(keyable, Last(output, "Main Camera:").Contains("00FF00FF"));
    }

    [Fact]
    public void RightClickIsolatesAndRestoresAndPressReleasedElsewhereDoesNothing()
    {
        string output = Run(NewDirectory(), "scene level", "g", "frames 60", "rclick Show Bopl", "print", "rclick Show Bopl", "down Show water", "up Show Bopl", "print");
        string[] water = Lines(output, "  Show water:");
        Assert.Contains("check C83C3CFF", water[0]);
        Assert.Contains("check 28C828FF", water[1]);
        Assert.Contains("check 28C828FF", Last(output, "  Show abilities:"));
    }

    [Fact]
    public void OffAndKeyedModesKeepSeparateMasks()
    {
        string output = Run(NewDirectory(), "scene level", "start", "g", "frames 60", "click Show background", "frames 1", "print",
            "click Blue Screen", "click Show background", "click Blue Screen", "frames 1", "print", "click Blue Screen", "frames 1", "print");
        string[] main = Lines(output, "Main Camera:");
        Assert.StartsWith("Main Camera: clear SolidColor 000000FF", main[0]);
        Assert.StartsWith("Main Camera: clear SolidColor 000000FF", main[1]);
        Assert.StartsWith("Main Camera: clear SolidColor 0000FFFF", main[2]);
        Assert.Contains("Background/Sky", Last(output, "BackgroundCamera:"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DiagnosticsSettingLogsSceneLayerAndScreenLines(bool diagnostics)
    {
        string directory = NewDirectory();
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "veltanor.bopl.youtubetools.cfg"), "[General]\nDiagnostics = " + (diagnostics ? "true" : "false") + "\n");
        string output = Run(directory, "scene level", "start", "g", "frames 60", "click Show water", "click Green Screen", "frames 2");
        foreach (string line in new[] { "Scene Level, key Off", "Layers ", "Screen Green" })
        {
            Assert.Equal(diagnostics, output.Contains(line));
        }
    }

    [Fact]
    public void LayerRowsChangeDrawingAndCoverAndEverythingRollsBack()
    {
        string output = Run(NewDirectory(), "scene level", "start", "g", "frames 60", "click Green Screen", "click Show water", "frames 2", "print");
        Assert.EndsWith(" ReflectiveWater[WaterMaterial]; cover 00FF00FF at y 12.4 size 59.6x34.8", Last(output, "Main Camera:"));
        Assert.Equal("BackgroundCamera: clear SolidColor 1E50A0FF; draws WaterGradient[GradientMaterial]; cover none", Last(output, "BackgroundCamera:"));
        Assert.DoesNotContain("rolled back: no", output);
    }

    [Fact]
    public void HudReturnsWhenPausedOrKeyingOff()
    {
        string output = Run(NewDirectory(), "scene level", "start", "g", "frames 60", "click Green Screen", "pause", "frames 2", "print", "resume", "frames 2", "print", "click Green Screen", "frames 2", "print");
        string[] hud = Lines(output, "HUD:");
        Assert.Equal(new[] { "HUD: HUD on AbilityCanvas on WinnerTriangleCanvas on Results on", "HUD: HUD off AbilityCanvas off WinnerTriangleCanvas on Results on", "HUD: HUD on AbilityCanvas on WinnerTriangleCanvas on Results on" }, hud);
    }

    [Fact]
    public void SceneChangeKeepsModeAndMasksAndLeavesMenuAlone()
    {
        string output = Run(NewDirectory(), "scene level", "start", "g", "frames 60", "click Green Screen", "click Show water", "scene level", "frames 3", "print", "scene menu", "frames 3", "print");
        string[] main = Lines(output, "Main Camera:");
        Assert.Contains("ReflectiveWater[WaterMaterial]; cover 00FF00FF", main[0]);
        Assert.Equal("Main Camera: clear SolidColor 000000FF; draws Logo[LogoMaterial]; cover none", main[1]);
        Assert.Contains("HUD: MenuCanvas on", output);
    }

    [Fact]
    public void FaultsAreLoggedOnceAndRecovered()
    {
        Func<string, GameObject> find = name => Resources.FindObjectsOfTypeAll<GameObject>().First(o => o.name == name);
        string output = Run(NewDirectory(), "scene level", "start", "g", "frames 60", "click Green Screen", "scene level", "start",
            (Action)(() => Resources.FindObjectsOfTypeAll<GameObject>().Last(o => o.name == "Boulder").name = null), "frames 2", "print",
            (Action)(() => UnityEngine.Object.Destroy(find("BoplYoutubeTools"))), "frames 3", "g", "frames 60", "print",
            (Action)(() => Keyboard.current.gKey = null), "frames 3");
        Assert.Contains("Screen disabled:", output);
        Assert.Single(output.Split('\n'), l => l.Contains("Panel reset. Press G to retry."));
        Assert.StartsWith("Panel: active alpha 1.00", Last(output, "Panel:"));
        Assert.Single(output.Split('\n'), l => l.Contains("G polling failed:"));
    }
}
