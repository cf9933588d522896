using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace NetSphere.Standard
{
    internal static class Launcher
    {
        private const string AppName = "NetSphere Community";
        private const string MutexName = @"Local\NetSphereStandardLauncher";
        /// <summary>
        /// The timeout applies to each script separately, so StartNetSphere can block for up to
        /// twice this long.
        /// </summary>
        private const int ScriptExitTimeoutSeconds = 600;
        private const int ScriptPollMilliseconds = 100;
        /// <summary>
        /// This is the Win32 broken-pipe error code, which ReadFile and PeekNamedPipe report once
        /// the child has closed its end of the pipe.
        /// </summary>
        private const int ErrorBrokenPipe = 109;

        /// <summary>
        /// Called with a null buffer, this only reports how many bytes are waiting and removes
        /// nothing, so the caller never blocks on an empty pipe.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PeekNamedPipe(SafeFileHandle pipe, IntPtr buffer,
            uint bufferSize, IntPtr bytesRead, out uint totalBytesAvailable,
            IntPtr bytesLeftThisMessage);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle file, byte[] buffer,
            uint bytesToRead, out uint bytesRead, IntPtr overlapped);

        /// <summary>
        /// These stay empty until Main fills them, and every later method reads them.
        /// </summary>
        private static string repoRoot = "";
        private static string runDir = "";
        private static string stdoutLog = "";
        private static string stderrLog = "";
        /// <summary>
        /// The default matches the fallback in ParsePort, and Main overwrites it with the parsed
        /// port.
        /// </summary>
        private static string uiUrl = "http://127.0.0.1:8000";
        private static NotifyIcon notifyIcon;
        private static Mutex mutex;

        [STAThread]
        private static int Main(string[] args)
        {
            int port = ParsePort(args);
            uiUrl = "http://127.0.0.1:" + port;

            // The install root is the parent of the executable's folder, so an executable in
            // C:\X\launcher\ gives C:\X.
            repoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            runDir = Path.Combine(repoRoot, "standard-installer", "run");
            stdoutLog = Path.Combine(runDir, "launcher.stdout.log");
            stderrLog = Path.Combine(runDir, "launcher.stderr.log");
            // The run folder must exist before any log is written, and the call does nothing if
            // the folder is already there.
            Directory.CreateDirectory(runDir);

            bool created;
            // The name carries the Local\ prefix, so the lock covers only this session, and the
            // thread owns the mutex only when created is true.
            mutex = new Mutex(true, MutexName, out created);
            if (!created)
            {
                // Another launcher already holds the mutex, so this one opens the browser and
                // exits without running any script. The return comes before the try, so the
                // finally block never releases a mutex this thread does not own.
                OpenUi();
                return 0;
            }

            try
            {
                // Both scripts finish before the tray icon exists, so a slow start shows no UI at
                // all.
                StartNetSphere(port);
                WriteLog(AppName + " launcher started.");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                notifyIcon = BuildNotifyIcon();
                notifyIcon.Visible = true;
                OpenUi();
                // With no form, this message loop runs until Application.Exit is called from a
                // menu item.
                Application.Run();
                return 0;
            }
            catch (Exception ex)
            {
                // A script timeout or nonzero exit lands here, and so does any other failure
                // during startup.
                File.AppendAllText(stderrLog, ex + Environment.NewLine);
                MessageBox.Show(AppName + " 실행에 실패했습니다.\n\n로그: " + stderrLog, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }
                if (mutex != null)
                {
                    // ReleaseMutex must run on the owning thread, and this is the same thread that
                    // created the mutex in Main.
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                }
            }
        }

        private static int ParsePort(string[] args)
        {
            // The loop stops one entry early, so a flag in the last position has no value to read.
            // The first positive value wins, so "--port abc -Port 9000" gives 9000.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "-Port", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(args[i], "--port", StringComparison.OrdinalIgnoreCase))
                {
                    int value;
                    if (int.TryParse(args[i + 1], out value) && value > 0)
                        return value;
                }
            }
            return 8000;
        }

        private static NotifyIcon BuildNotifyIcon()
        {
            string iconPath = Path.Combine(repoRoot, "standard-installer", "assets", "netsphere-standard.ico");
            NotifyIcon icon = new NotifyIcon();
            icon.Text = AppName;
            // If the icon file is missing, the generic system icon is used instead.
            icon.Icon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open " + AppName, null, delegate { OpenUi(); });
            menu.Items.Add("Open Logs Folder", null, delegate { Process.Start(runDir); });
            // Stop runs the stop script on the UI thread before exiting, while "Exit Tray Icon"
            // leaves the collector running.
            menu.Items.Add("Stop " + AppName, null, delegate { StopNetSphere(); Application.Exit(); });
            menu.Items.Add("Exit Tray Icon", null, delegate { Application.Exit(); });
            icon.DoubleClick += delegate { OpenUi(); };
            icon.ContextMenuStrip = menu;
            return icon;
        }

        private static void StartNetSphere(int port)
        {
            // The install script runs first, and if it throws, the start script never runs.
            RunPowerShellScript("install-standard-collector.ps1", "");
            RunPowerShellScript("start-standard-collector.ps1", "-Port " + port);
        }

        private static void StopNetSphere()
        {
            RunPowerShellScript("stop-standard-collector.ps1", "");
        }

        private static void RunPowerShellScript(string scriptName, string arguments)
        {
            string script = Path.Combine(repoRoot, "standard-installer", scriptName);
            if (!File.Exists(script))
                throw new FileNotFoundException("Missing NetSphere launcher script.", script);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            // The path points at the Windows PowerShell executable under the Windows folder, so no
            // PATH lookup is involved.
            startInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
            // Only the script path is quoted, and the extra arguments follow it as given.
            startInfo.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" " + arguments;
            startInfo.WorkingDirectory = repoRoot;
            startInfo.CreateNoWindow = true;
            // Shell execution must be off, otherwise output redirection and the environment
            // variables below cannot be used.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            // PowerShell must receive paths that are correct for this user and
            // computer, and must write text the tray process can decode safely.
            startInfo.EnvironmentVariables["NETSPHERE_INSTALL_DIR"] = repoRoot;
            startInfo.EnvironmentVariables["STANDARD_INSTALL_DIR"] = repoRoot;
            startInfo.EnvironmentVariables["NETSPHERE_RUNTIME_ROOT"] = Path.Combine(repoRoot, "standard-installer");
            startInfo.EnvironmentVariables["STANDARD_RUNTIME_ROOT"] = Path.Combine(repoRoot, "standard-installer");
            startInfo.EnvironmentVariables["PYTHONUTF8"] = "1";
            startInfo.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";

            using (Process process = Process.Start(startInfo))
            {
                // The encodings are captured now because the readers are disposed before the raw
                // bytes are decoded.
                Encoding stdoutEncoding = process.StandardOutput.CurrentEncoding;
                Encoding stderrEncoding = process.StandardError.CurrentEncoding;
                using (MemoryStream stdout = new MemoryStream())
                using (MemoryStream stderr = new MemoryStream())
                {
                    bool exited = false;
                    string timeoutAction = "";
                    try
                    {
                        // Read both pipes while waiting so a full pipe buffer
                        // cannot block the script.
                        exited = WaitForExitReadingPipes(process, stdout, stderr);
                        if (!exited)
                        {
                            // After killing the script, one more drain collects whatever it wrote
                            // before it ended.
                            timeoutAction = StopTimedOutScript(process);
                            DrainPipe(PipeHandle(process.StandardOutput), stdout);
                            DrainPipe(PipeHandle(process.StandardError), stderr);
                        }
                    }
                    finally
                    {
                        // Disposing in the finally block closes the pipe handles even when
                        // draining throws.
                        process.StandardOutput.Dispose();
                        process.StandardError.Dispose();
                    }

                    string stdoutText = DecodeOutput(stdout, stdoutEncoding);
                    string stderrText = DecodeOutput(stderr, stderrEncoding);
                    // The logs are written before any exception, so the output of a failed or
                    // timed-out script is kept.
                    if (!string.IsNullOrWhiteSpace(stdoutText))
                        File.AppendAllText(stdoutLog, stdoutText);
                    if (!string.IsNullOrWhiteSpace(stderrText))
                        File.AppendAllText(stderrLog, stderrText);

                    if (!exited)
                    {
                        throw new TimeoutException(scriptName + " did not exit within " +
                            ScriptExitTimeoutSeconds + " seconds; " + timeoutAction);
                    }
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException(scriptName + " failed with exit code " + process.ExitCode);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the process exits, or false after ScriptExitTimeoutSeconds of wall
        /// time, and copies both pipes into the streams on every pass.
        /// </summary>
        private static bool WaitForExitReadingPipes(Process process, MemoryStream output, MemoryStream error)
        {
            SafeFileHandle outputHandle = PipeHandle(process.StandardOutput);
            SafeFileHandle errorHandle = PipeHandle(process.StandardError);
            Stopwatch timeout = Stopwatch.StartNew();
            bool drainedSincePoll = false;
            while (true)
            {
                // Poll immediately after output activity so chunked script
                // progress does not wait for the normal idle poll interval.
                bool exited = process.WaitForExit(drainedSincePoll
                    ? 0 : ScriptPollMilliseconds);
                // The drain also runs on the pass where the exit is seen, so output written just
                // before the exit is not lost.
                bool drainedOutput = DrainPipe(outputHandle, output);
                bool drainedError = DrainPipe(errorHandle, error);
                if (exited)
                    return true;
                if (timeout.Elapsed.TotalSeconds >= ScriptExitTimeoutSeconds)
                    return false;
                // If a pass read any bytes, the next wait lasts 0 ms, so the loop spins while data
                // flows and falls back to 100 ms waits when both pipes are idle.
                drainedSincePoll = drainedOutput || drainedError;
            }
        }

        // Copies whatever the pipe currently holds without blocking; a broken
        // pipe means the writer has closed its end.
        private static bool DrainPipe(SafeFileHandle pipe, MemoryStream sink)
        {
            byte[] buffer = new byte[8192];
            bool read = false;
            while (true)
            {
                uint available;
                if (!PeekNamedPipe(pipe, IntPtr.Zero, 0, IntPtr.Zero,
                        out available, IntPtr.Zero))
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err != ErrorBrokenPipe)
                        throw new Win32Exception(err);
                    // A broken pipe may still hold unread bytes, so the code treats a full buffer
                    // as available and lets ReadFile decide. ReadFile then either returns data or
                    // ends the loop.
                    available = (uint)buffer.Length;
                }
                if (available == 0)
                    return read;
                // Each read takes at most 8192 bytes, so 20000 available bytes are read as 8192,
                // 8192 and 3616 over three passes.
                uint wanted = Math.Min(available, (uint)buffer.Length);
                uint got;
                if (!ReadFile(pipe, buffer, wanted, out got, IntPtr.Zero))
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err != ErrorBrokenPipe)
                        throw new Win32Exception(err);
                    return read;
                }
                // A read of zero bytes means nothing is left, so the loop stops and reports
                // whether any earlier pass read data.
                if (got == 0)
                    return read;
                sink.Write(buffer, 0, (int)got);
                read = true;
            }
        }

        /// <summary>
        /// This depends on the redirected reader's BaseStream being a FileStream, because only a
        /// FileStream exposes the raw handle the Win32 calls need, and anything else throws here.
        /// </summary>
        private static SafeFileHandle PipeHandle(StreamReader reader)
        {
            FileStream pipe = reader.BaseStream as FileStream;
            if (pipe == null)
            {
                throw new InvalidOperationException(
                    "The launcher cannot read the PowerShell output pipe.");
            }
            return pipe.SafeFileHandle;
        }

        /// <summary>
        /// Returns a short phrase that RunPowerShellScript adds to its timeout message to say
        /// whether the kill worked.
        /// </summary>
        private static string StopTimedOutScript(Process process)
        {
            try
            {
                process.Kill();
            }
            catch (Exception ex)
            {
                return "stopping it failed: " + ex.Message;
            }
            return process.WaitForExit(5000)
                ? "it was stopped" : "it was told to stop and had not exited 5 seconds later";
        }

        private static string DecodeOutput(MemoryStream bytes, Encoding encoding)
        {
            bytes.Position = 0;
            // Because BOM detection is on, a byte-order mark in the output overrides the encoding
            // captured from the reader.
            using (StreamReader reader = new StreamReader(bytes, encoding, true))
                return reader.ReadToEnd();
        }

        private static void OpenUi()
        {
            // The URL goes to Process.Start, so the system's default handler for http links opens
            // it.
            Process.Start(uiUrl);
        }

        private static void WriteLog(string message)
        {
            // The timestamp uses local time, and each call appends exactly one line to the stdout
            // log.
            File.AppendAllText(stdoutLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
