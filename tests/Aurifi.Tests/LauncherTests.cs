namespace Aurifi.Tests;

public class LauncherTests
{
    [Fact]
    public void ControlsWindowClosesOnEscapeAndRemovesItsMarker()
    {
        string marker = Path.GetTempFileName();
        using var launcher = new Run("mono", [Path.Combine(Run.Root, "src/bin/Debug/net48/Aurifi.exe"), "--controls", marker]);
        Run.Key(Run.Window("Aurifi Controls"), "Escape");
        Assert.Equal(0, launcher.Exit());
        Assert.False(File.Exists(marker));
    }
}
