/*
 * Launches the game with its package and then stays alive until the game process exits. A named
 * mutex covers the "already running?" check and the start, so two launchers can't both start the
 * game. While the game runs, the launcher polls every 16 ms. A controls-request file in the save
 * folder opens the controls window, and a large enough jump in a controller's accelerometer
 * reading writes a shake flag. A motion status log in the same folder is rewritten each second.
 * Passing --controls with an optional marker path shows only the controls window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AurifiLauncher;

static class Program
{
    /// <summary>
    /// Help text shown read-only in the controls window; edit it here to change what players see.
    /// </summary>
    private const string ControlsText =
        "Keyboard controls\n\n" +
        "Numpad 1 through 9, or Q W E / A S D / Z X C: touch the matching point on the three-by-three screen grid.\n" +
        "Tap a grid key: touch and release that point.\n" +
        "Hold a grid key: hold a finger steadily on that point.\n" +
        "Hold Enter and press grid keys: drag or draw between those points in real time.\n" +
        "Hold S or Numpad 5: pause or resume. Escape also pauses or resumes.\n" +
        "Arrow keys: tilt the device.\n" +
        "Space: shake. Press repeatedly when repeated shaking is needed.\n" +
        "F1: open this controls window.\n" +
        "F2: show or hide the developer console.\n" +
        "F3: run the automated challenge test.\n\n" +
        "Controller controls\n\n" +
        "Left stick: tilt the device.\n" +
        "Right stick: snap to, touch, and hold a point on the three-by-three grid.\n" +
        "Left or right trigger plus right stick: continuous drag or drawing.\n" +
        "Click right stick: hold the center point.\n" +
        "D-pad: touch the four corners.\n" +
        "A on Xbox, or Cross on DualSense: touch or hold the selected position.\n" +
        "X on Xbox, or Square on DualSense: shake.\n" +
        "Menu on Xbox, or Options on DualSense: pause or resume.\n\n" +
        "Close this window with Alt+F4 or Escape. Enter only moves through the text and never changes the game.";

    /// <summary>
    /// Guards ApplicationConfiguration.Initialize, because ShowControls can run many times per
    /// process and SetCompatibleTextRenderingDefault throws once any window exists.
    /// </summary>
    private static bool applicationInitialized;

    /// <summary>
    /// Windows Forms windows and message boxes need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Controls-only mode never launches the game; the flag is matched ignoring case, so
        // "--CONTROLS" works too.
        if (args.Length > 0 && args[0].Equals("--controls", StringComparison.OrdinalIgnoreCase))
        {
            // The optional second argument is a marker file that ShowControls deletes when it is
            // done.
            ShowControls(args.Length > 1 ? args[1] : null);
            return;
        }

        // The "Local\" prefix scopes the mutex to this session. A second launcher blocks here
        // until the first has started the game, then finds it running.
        using var startGuard = new Mutex(false, @"Local\AurifiWindowsStartGuard");
        // Tracks whether this thread still owns the mutex, so the finally block releases it at
        // most once.
        bool guardHeld = true;
        // An abandoned mutex still grants ownership to the waiter, so the exception is swallowed
        // and guardHeld stays true.
        try { startGuard.WaitOne(); }
        catch (AbandonedMutexException) { }
        try
        {
            // Matches any process named AurifiGame, including copies started from other folders.
            if (Process.GetProcessesByName("AurifiGame").Any(p => !p.HasExited))
            {
                MessageBox.Show("Aurifi is already running.", "Aurifi for Windows", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The game executable and package are expected beside the launcher.
            string baseDir = AppContext.BaseDirectory;
            string gamePath = Path.Combine(baseDir, "AurifiGame.exe");
            string packagePath = Path.Combine(baseDir, "Aurifi.love");
            if (!File.Exists(gamePath) || !File.Exists(packagePath))
            {
                MessageBox.Show("AurifiGame.exe or Aurifi.love is missing. Re-extract the complete folder.", "Aurifi for Windows", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // UseShellExecute must be false for the Environment and ArgumentList settings below to
            // apply.
            var startInfo = new ProcessStartInfo(gamePath)
            {
                WorkingDirectory = baseDir,
                UseShellExecute = false,
            };
            // ArgumentList quotes the path itself, so folders containing spaces still work.
            startInfo.ArgumentList.Add(packagePath);
            // Set only in the child's environment, pointing OpenAL Soft at the bundled
            // configuration.
            startInfo.Environment["ALSOFT_CONF"] = Path.Combine(baseDir, "alsoft.ini");
            Process? game = Process.Start(startInfo);
            // Released as soon as the game process exists, so a waiting launcher's running-process
            // check now finds it.
            startGuard.ReleaseMutex();
            guardHeld = false;
            if (game is not null)
            {
                // Only the exact value "1" selects the dev folder.
                string identity = Environment.GetEnvironmentVariable("AURIFI_DEV_MODE") == "1" ? "aurifi-windows-dev" : "aurifi-windows";
                // Flag files and the motion log live here, for example
                // %APPDATA%\LOVE\aurifi-windows when the variable is unset.
                string saveDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LOVE", identity);
                MonitorGame(game, saveDirectory, baseDir);
            }
        }
        catch (Exception error)
        {
            // This also catches exceptions from MonitorGame, since it runs inside this try.
            MessageBox.Show("Aurifi could not start: " + error.Message, "Aurifi for Windows", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // ReleaseMutex throws when the caller doesn't own the mutex, hence the check.
            if (guardHeld) startGuard.ReleaseMutex();
        }
    }

    /// <summary>
    /// Blocks until the game exits. While the controls window is open, it runs modally inside this
    /// loop, so no shakes or status updates are written until it closes.
    /// </summary>
    private static void MonitorGame(Process game, string saveDirectory, string gameDirectory)
    {
        // Created up front so the first status and flag writes don't fail on a fresh install.
        Directory.CreateDirectory(saveDirectory);
        // A null reader means motion is disabled or unavailable. Disposal at exit closes the
        // controllers and shuts down the SDL subsystems.
        using var reader = MotionReader.TryCreate(Path.Combine(gameDirectory, "controls.conf"));
        string statusPath = Path.Combine(saveDirectory, "motion-status.log");
        // Writes the live status if a reader exists, otherwise the reason TryCreate recorded.
        // Write errors are ignored so logging can't stop monitoring.
        try { File.WriteAllText(statusPath, reader?.Status ?? MotionReader.LastStatus); } catch { }
        // TickCount64 counts milliseconds, so the first refresh comes one second later.
        long nextStatusAt = Environment.TickCount64 + 1000;
        while (!game.HasExited)
        {
            string requestPath = Path.Combine(saveDirectory, "controls-request.flag");
            if (File.Exists(requestPath))
            {
                // The request file is deleted before the window opens, so the next poll doesn't
                // reopen it.
                try { File.Delete(requestPath); } catch { }
                ShowControls(Path.Combine(saveDirectory, "controls-open.flag"));
            }
            // The "== true" comparison treats a null reader as no shake.
            if (reader?.PollShake() == true)
            {
                // Overwrites any existing flag, so shakes not yet consumed collapse into one.
                try { File.WriteAllText(Path.Combine(saveDirectory, "motion-shake.flag"), "shake"); } catch { }
            }
            // Refreshes at most once a second, and only with a live reader; otherwise the initial
            // text stays in the log.
            if (reader is not null && Environment.TickCount64 >= nextStatusAt)
            {
                try { File.WriteAllText(statusPath, reader.Status); } catch { }
                nextStatusAt = Environment.TickCount64 + 1000;
            }
            // About 60 polls a second, which also sets the shake sampling rate.
            Thread.Sleep(16);
        }
    }

    /// <summary>
    /// Reads accelerometers through SDL2 and reports a shake when consecutive samples differ by at
    /// least the threshold. Use TryCreate to build it, PollShake repeatedly, and Dispose once.
    /// </summary>
    private sealed class MotionReader : IDisposable
    {
        /// <summary>
        /// These values are passed straight to SDL2, so they must match its SDL_INIT_* and sensor
        /// type definitions.
        /// </summary>
        private const uint SDL_INIT_GAMECONTROLLER = 0x00002000;
        private const uint SDL_INIT_SENSOR = 0x00008000;
        private const int SDL_SENSOR_ACCEL = 1;
        /// <summary>
        /// If SDL2.dll can't be loaded, the first call throws inside the constructor and TryCreate
        /// turns that into a status message.
        /// </summary>
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_InitSubSystem(uint flags);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SDL_QuitSubSystem(uint flags);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_NumJoysticks();
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_IsGameController(int index);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint SDL_GameControllerOpen(int index);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint SDL_GameControllerName(nint controller);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SDL_GameControllerClose(nint controller);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_GameControllerHasSensor(nint controller, int type);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_GameControllerSetSensorEnabled(nint controller, int type, int enabled);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_GameControllerGetSensorData(nint controller, int type, [Out] float[] data, int count);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SDL_GameControllerUpdate();
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint SDL_GetError();

        /// <summary>
        /// Handles opened with the accelerometer enabled; this object owns them until Dispose.
        /// </summary>
        private readonly List<nint> controllers = [];
        private readonly float threshold;
        /// <summary>
        /// Last sample per controller handle; the first sample only seeds this baseline.
        /// </summary>
        private readonly Dictionary<nint, float[]> previous = [];
        /// <summary>
        /// Per-device discovery messages, later copied into LastStatus.
        /// </summary>
        private readonly List<string> discovery = [];
        /// <summary>
        /// Shared by all controllers, so the 180 ms cooldown applies globally.
        /// </summary>
        private long lastShake;
        private long sampleCount;
        private float lastX;
        private float lastY;
        private float lastZ;
        /// <summary>
        /// Never reset, so Status shows the largest change seen since start.
        /// </summary>
        private float maxDelta;
        /// <summary>
        /// Invariant formatting keeps "." as the decimal point whatever the system culture.
        /// </summary>
        public string Status => System.FormattableString.Invariant($"Controller accelerometer active. samples={sampleCount} last=({lastX:F3},{lastY:F3},{lastZ:F3}) max_delta={maxDelta:F3} threshold={threshold:F3}\n");
        /// <summary>
        /// Static so it can still explain the outcome when TryCreate returns null.
        /// </summary>
        public static string LastStatus { get; private set; } = "Controller motion has not been checked.\n";
        private MotionReader(float threshold)
        {
            this.threshold = threshold;
            // SDL returns 0 on success. On failure the reader keeps no controllers, and TryCreate
            // reports motion unavailable.
            if (SDL_InitSubSystem(SDL_INIT_GAMECONTROLLER | SDL_INIT_SENSOR) != 0)
            {
                discovery.Add("SDL initialization failed: " + GetSdlError());
                return;
            }
            int count = SDL_NumJoysticks();
            discovery.Add($"SDL detected {count} joystick device(s).");
            for (int index = 0; index < count; index++)
            {
                if (SDL_IsGameController(index) == 0)
                {
                    discovery.Add($"Device {index}: not exposed as an SDL game controller.");
                    continue;
                }
                nint controller = SDL_GameControllerOpen(index);
                if (controller == nint.Zero)
                {
                    discovery.Add($"Device {index}: controller open failed: {GetSdlError()}");
                    continue;
                }
                string name = Marshal.PtrToStringUTF8(SDL_GameControllerName(controller)) ?? "unknown controller";
                // Controllers without an accelerometer are closed at once, so only sensor-capable
                // ones stay open.
                if (SDL_GameControllerHasSensor(controller, SDL_SENSOR_ACCEL) == 0)
                {
                    discovery.Add($"Device {index} ({name}): accelerometer not exposed. Steam Input, DS4Windows, or another XInput wrapper may be hiding DualSense motion.");
                    SDL_GameControllerClose(controller);
                    continue;
                }
                if (SDL_GameControllerSetSensorEnabled(controller, SDL_SENSOR_ACCEL, 1) != 0)
                {
                    discovery.Add($"Device {index} ({name}): accelerometer enable failed: {GetSdlError()}");
                    SDL_GameControllerClose(controller);
                    continue;
                }
                controllers.Add(controller);
                discovery.Add($"Device {index} ({name}): accelerometer enabled.");
            }
        }
        /// <summary>
        /// Reads key=value lines from the config file, where '#' starts a comment. If the file is
        /// missing or unreadable, the defaults stay: motion enabled, threshold 3.5. Returns a
        /// reader only if at least one accelerometer was enabled.
        /// </summary>
        public static MotionReader? TryCreate(string configPath)
        {
            bool enabled = true;
            float threshold = 3.5f;
            try
            {
                foreach (string rawLine in File.ReadLines(configPath))
                {
                    // For example, "controller_motion_threshold = 5 # firmer" is cut at '#', then
                    // split at the first '=' with trimming into ["controller_motion_threshold",
                    // "5"]. Lines without '=' are skipped, and later lines override earlier ones.
                    string[] pair = rawLine.Split('#')[0].Split('=', 2, StringSplitOptions.TrimEntries);
                    if (pair.Length != 2) continue;
                    if (pair[0].Equals("controller_motion_shake", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any value other than "disabled" keeps motion on.
                        enabled = !pair[1].Equals("disabled", StringComparison.OrdinalIgnoreCase);
                    }
                    if (pair[0].Equals("controller_motion_threshold", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(pair[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed))
                    {
                        // For example, 50 becomes 30 and 1 becomes 2. An unparsable value keeps
                        // the previous threshold.
                        threshold = Math.Clamp(parsed, 2f, 30f);
                    }
                }
            }
            catch { }
            if (!enabled)
            {
                LastStatus = "Controller motion is disabled in controls.conf. Button shake remains active.\n";
                return null;
            }
            try
            {
                var reader = new MotionReader(threshold);
                LastStatus = string.Join(Environment.NewLine, reader.discovery) + Environment.NewLine;
                if (reader.controllers.Count == 0)
                {
                    LastStatus += "Controller motion unavailable. Button shake remains active.\n";
                    // Disposing here shuts the SDL subsystems down again when no usable controller
                    // remains.
                    reader.Dispose();
                    return null;
                }
                return reader;
            }
            catch (Exception error)
            {
                // This covers failures such as SDL2.dll not loading.
                LastStatus = "Controller motion check failed: " + error.Message + "\nButton shake remains active.\n";
                return null;
            }
        }
        /// <summary>
        /// For example, a previous sample of (0,-9.8,0) and a new one of (3,-9.8,2) give a delta of
        /// sqrt(9+0+4)=3.606. That is at least 3.5, so a shake is reported if 180 ms have passed
        /// since the last one.
        /// </summary>
        public bool PollShake()
        {
            // Refreshes controller state explicitly, because no SDL event loop is pumped here.
            SDL_GameControllerUpdate();
            foreach (nint controller in controllers)
            {
                // A fresh array is needed each time because it is stored as the baseline; reusing
                // one would make the baseline and the new sample the same object.
                float[] value = new float[3];
                // A failed read skips this controller and leaves its baseline unchanged.
                if (SDL_GameControllerGetSensorData(controller, SDL_SENSOR_ACCEL, value, value.Length) != 0) continue;
                sampleCount++;
                lastX = value[0];
                lastY = value[1];
                lastZ = value[2];
                if (!previous.TryGetValue(controller, out float[]? last))
                {
                    previous[controller] = value;
                    continue;
                }
                float dx = value[0] - last[0];
                float dy = value[1] - last[1];
                float dz = value[2] - last[2];
                float delta = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
                maxDelta = MathF.Max(maxDelta, delta);
                previous[controller] = value;
                long at = Environment.TickCount64;
                // Returns on the first controller that triggers. The remaining controllers aren't
                // read this poll and keep their old baselines.
                if (delta >= threshold && at - lastShake >= 180)
                {
                    lastShake = at;
                    return true;
                }
            }
            return false;
        }
        public void Dispose()
        {
            // Clearing the list makes a second Dispose close nothing.
            foreach (nint controller in controllers) SDL_GameControllerClose(controller);
            controllers.Clear();
            SDL_QuitSubSystem(SDL_INIT_GAMECONTROLLER | SDL_INIT_SENSOR);
        }
        private static string GetSdlError() => Marshal.PtrToStringUTF8(SDL_GetError()) ?? "unknown SDL error";
    }

    /// <summary>
    /// Shows the help window modally, blocking the caller until it closes. A session-wide named
    /// mutex allows only one window at a time across processes.
    /// </summary>
    private static void ShowControls(string? markerPath)
    {
        // isFirst is true only when this call created the mutex, and only then does it own it.
        using var guard = new Mutex(true, @"Local\AurifiWindowsControlsGuard", out bool isFirst);
        if (!isFirst)
        {
            // The marker is deleted even when no window is shown, so it doesn't outlive the
            // request.
            if (!string.IsNullOrWhiteSpace(markerPath))
            {
                try { File.Delete(markerPath); }
                catch { }
            }
            return;
        }
        try
        {
            if (!applicationInitialized)
            {
                ApplicationConfiguration.Initialize();
                applicationInitialized = true;
            }
            using var form = new Form();
            form.Text = "Aurifi Controls";
            form.Width = 760;
            form.Height = 650;
            form.StartPosition = FormStartPosition.CenterScreen;
            // KeyPreview lets the form see Escape before the text box handles it.
            form.KeyPreview = true;
            var text = new TextBox();
            text.Multiline = true;
            text.ReadOnly = true;
            text.Dock = DockStyle.Fill;
            text.ScrollBars = ScrollBars.Vertical;
            text.Text = ControlsText;
            text.AccessibleName = "Aurifi controls";
            text.AccessibleDescription = "Read-only keyboard and controller controls for Aurifi";
            text.TabStop = true;
            form.Controls.Add(text);
            // Focuses the text with the caret at the start instead of with all text selected.
            form.Shown += (_, _) =>
            {
                text.Focus();
                text.Select(0, 0);
            };
            form.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    // Suppressed so Escape doesn't also reach the text box.
                    e.SuppressKeyPress = true;
                    form.Close();
                }
            };
            // Runs a message loop until the form closes.
            Application.Run(form);
        }
        catch (Exception error)
        {
            MessageBox.Show("The controls window could not open: " + error.Message, "Aurifi Controls", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(markerPath))
            {
                try { File.Delete(markerPath); }
                catch { }
            }
            // Reached only on the path where this call owns the mutex, since the early return
            // skips the try.
            guard.ReleaseMutex();
        }
    }
}
