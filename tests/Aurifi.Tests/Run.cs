/*
 * Starts a program with redirected input, output and error, and gathers both output streams into
 * one buffer as lines arrive. Every wait is bounded by Limit, 30 seconds. A test builds a Run, may
 * close its input, then calls Exit for the exit code, and Dispose kills a process still running.
 * Window and Key use Run itself to drive xdotool, and WaitUntil polls a condition.
 */
using System.Diagnostics;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Aurifi.Tests;

// A program started as a user starts it, on the X display of the test run; every wait has a time limit.
sealed class Run : IDisposable
{
    /// <summary>
    /// Found by climbing from the test binaries' folder to the first folder holding
    /// src/Aurifi.csproj.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private const int Limit = 30000;
    private readonly Process process;
    private readonly StringBuilder output = new();

    public Run(string file, IEnumerable<string> arguments, string? directory = null, IDictionary<string, string?>? environment = null)
    {
        var info = new ProcessStartInfo(file)
        {
            WorkingDirectory = directory ?? Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>())
        {
            // A null value unsets a variable the child would otherwise inherit.
            if (value is null) info.Environment.Remove(name);
            else info.Environment[name] = value;
        }
        process = Process.Start(info)!;
        // Both streams feed one buffer, so Output shows standard output and error lines together
        // in arrival order.
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Lines are appended on event threads, so reading takes the same lock.
    /// </summary>
    public string Output { get { lock (output) return output.ToString(); } }

    public void CloseInput() => process.StandardInput.Close();

    public int Exit()
    {
        if (!process.WaitForExit(Limit))
        {
            process.Kill(true);
            throw new TimeoutException($"{process.StartInfo.FileName} did not end in time. Output:\n{Output}");
        }
        // The untimed wait also lets the redirected streams finish, so Output is complete after
        // Exit.
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }

    public static string Window(string title)
    {
        // With --sync, xdotool waits until a matching window exists, and the anchors make the
        // title match exactly.
        using var search = new Run("xdotool", ["search", "--sync", "--name", $"^{title}$"]);
        search.Exit();
        return search.Output.Split('\n')[0];
    }

    public static void Key(string window, string key)
    {
        using var press = new Run("xdotool", ["key", "--window", window, key]);
        Assert.Equal(0, press.Exit());
    }

    public static void WaitUntil(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > Limit) throw new TimeoutException("Waited in vain for " + what);
            Thread.Sleep(50);
        }
    }

    private void Append(string? line)
    {
        // A null line marks the end of a stream and is skipped.
        if (line is not null) lock (output) output.AppendLine(line);
    }

    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "src", "Aurifi.csproj")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/'))!);
}
