namespace Aurifi.Tests;

/// <summary>
/// Each test gets its own temporary home and game folder, and both are deleted afterwards.
/// </summary>
public class LauncherTests : IDisposable
{
    private readonly string home = Directory.CreateTempSubdirectory("aurifi-home").FullName;
    private readonly string game = Directory.CreateTempSubdirectory("aurifi-game").FullName;

    public void Dispose()
    {
        Directory.Delete(home, true);
        Directory.Delete(game, true);
    }

    [Fact]
    public void ControlsWindowClosesOnEscapeAndRemovesItsMarker()
    {
        string marker = Path.Combine(home, "marker");
        File.WriteAllText(marker, "");
        using var launcher = new Run("mono", [Path.Combine(Run.Root, "src/bin/Debug/net48/Aurifi.exe"), "--controls", marker]);
        Run.Key(Run.Window("Aurifi Controls"), "Escape");
        Assert.Equal(0, launcher.Exit());
        Assert.False(File.Exists(marker));
    }

    [Theory]
    [InlineData(null, "aurifi-windows")]
    [InlineData("1", "aurifi-windows-dev")]
    public void LaunchStartsTheGameAndOpensTheControlsWindowOnRequest(string? devMode, string identity)
    {
        string save = SaveFolder(identity);
        string request = Path.Combine(save, "controls-request.flag");
        string open = Path.Combine(save, "controls-open.flag");
        // A null value removes the variable. With "1" the save folder becomes the -dev identity.
        using var launcher = Start(new() { ["AURIFI_DEV_MODE"] = devMode });
        // The command line is checked only once the launcher has printed it and the save folder
        // exists.
        Run.WaitUntil(() => File.Exists(Path.Combine(save, "motion-status.log")) && launcher.Output.Contains("ALSOFT_CONF"), "the game and its save folder");
        Assert.Contains($"AurifiGame.exe {game}/Aurifi.love ALSOFT_CONF={game}/alsoft.ini", launcher.Output);
        // The open flag exists before the request, so the test can see it deleted after Escape.
        File.WriteAllText(open, "");
        File.WriteAllText(request, "");
        string window = Run.Window("Aurifi Controls");
        // The window has appeared only after the launcher consumed the request flag.
        Assert.False(File.Exists(request));
        Run.Key(window, "Escape");
        Run.WaitUntil(() => !File.Exists(open), "controls-open.flag to be deleted");
        launcher.CloseInput();
        Assert.Equal(0, launcher.Exit());
    }

    [Fact]
    public void MessageBoxesEndTheLauncherWithoutStartingTheGame()
    {
        string sleeper = Path.Combine(home, "AurifiGame.exe");
        File.Copy("/usr/bin/sleep", sleeper);
        // A running process with the game's name must stop the launch.
        using (new Run(sleeper, ["60"])) AnswerMessage(Start());
        // Without execute permission the game cannot start.
        File.SetUnixFileMode(Path.Combine(game, "AurifiGame.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Started directly with mono from the game folder instead of through the start stub.
        AnswerMessage(new Run("mono", ["Aurifi.exe"], game, Environment()));
        File.Delete(Path.Combine(game, "Aurifi.love"));
        AnswerMessage(new Run("mono", ["Aurifi.exe"], game, Environment()));
    }

    [Fact]
    public void MotionStatusTellsWhyControllerMotionIsOff()
    {
        Assert.StartsWith("SDL detected 0 joystick device(s).", StatusOfLaunch("Controller motion unavailable. Button shake remains active."));
        var noSamples = new Dictionary<string, string?> { ["AURIFI_ACCEL_SAMPLES"] = Path.Combine(home, "none") };
        StatusOfLaunch("SDL initialization failed: AURIFI_ACCEL_SAMPLES names no readable file", noSamples);
        File.WriteAllText(Path.Combine(game, "controls.conf"), "controller_motion_shake = disabled # no motion\n");
        StatusOfLaunch("Controller motion is disabled in controls.conf.");
    }

    [Fact]
    public void ControllerShakeWritesTheFlagOnlyAtTheClampedThreshold()
    {
        string samples = Path.Combine(home, "samples");
        // The largest change is from (0.1,0,9.7) to (5,0,9.8): the square root of 4.9² + 0.1² is
        // 4.901, above the 3.5 threshold.
        File.WriteAllText(samples, "0 0 9.8\n0.1 0 9.7\n5 0 9.8\n");
        string flag = Path.Combine(SaveFolder(), "motion-shake.flag");
        var settings = new Dictionary<string, string?> { ["AURIFI_ACCEL_SAMPLES"] = samples };
        StatusOfLaunch("Controller accelerometer active. samples=3 last=(5.000,0.000,9.800) max_delta=4.901 threshold=3.500", settings);
        Assert.Equal("shake", File.ReadAllText(flag));
        File.Delete(flag);
        string flat = Path.Combine(home, "flat"), upright = Path.Combine(home, "upright");
        File.WriteAllText(flat, "0 0 9.8\n0 0 9.8\n");
        File.WriteAllText(upright, "0 9.8 0\n0 9.8 0\n");
        // The ':'-joined files give 4 samples. A max_delta of 0.000 means no delta is taken
        // between files, though flat to upright would be about 13.86.
        StatusOfLaunch("samples=4 last=(0.000,9.800,0.000) max_delta=0.000", new() { ["AURIFI_ACCEL_SAMPLES"] = $"{flat}:{upright}" });
        Assert.False(File.Exists(flag));
        File.WriteAllText(Path.Combine(game, "controls.conf"), "controller_motion_threshold = 50\n");
        // A threshold of 50 is clamped to 30, so a change of 4.901 writes no flag.
        StatusOfLaunch("samples=3 last=(5.000,0.000,9.800) max_delta=4.901 threshold=30.000", settings);
        Assert.False(File.Exists(flag));
    }

    /// <summary>
    /// The test environment removes XDG_CONFIG_HOME, so LOVE saves land under HOME/.config.
    /// </summary>
    private string SaveFolder(string identity = "aurifi-windows") => Path.Combine(home, ".config", "LOVE", identity);

    private Dictionary<string, string?> Environment() => new()
    {
        ["HOME"] = home,
        ["XDG_CONFIG_HOME"] = null,
        ["AURIFI_GAME_DIR"] = game,
        ["AURIFI_DEV_MODE"] = null,
        ["AURIFI_ACCEL_SAMPLES"] = null,
    };

    private Run Start(Dictionary<string, string?>? settings = null)
    {
        var environment = Environment();
        // Settings override the defaults, and a null value removes the variable.
        foreach (var (name, value) in settings ?? []) environment[name] = value;
        return new Run(Path.Combine(Run.Root, "stubs/start"), [], environment: environment);
    }

    private string StatusOfLaunch(string ending, Dictionary<string, string?>? settings = null)
    {
        string path = Path.Combine(SaveFolder(), "motion-status.log");
        using var launcher = Start(settings);
        // The log may exist before it holds the final line, so the test waits for the expected
        // ending.
        Run.WaitUntil(() => File.Exists(path) && File.ReadAllText(path).Contains(ending), "motion-status.log to read " + ending);
        launcher.CloseInput();
        Assert.Equal(0, launcher.Exit());
        return File.ReadAllText(path);
    }

    private static void AnswerMessage(Run launcher)
    {
        using (launcher)
        {
            // Return answers the message box. The launcher must then exit with 0 and never print
            // the game command.
            Run.Key(Run.Window("Aurifi for Windows"), "Return");
            Assert.Equal(0, launcher.Exit());
            Assert.DoesNotContain("AurifiGame.exe", launcher.Output);
        }
    }
}
