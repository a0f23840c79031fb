using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace GalreLor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Serializes crash-log writes.
        /// </summary>
        private static readonly object ErrorLogLock = new();
        /// <summary>
        /// Holds 1 while an error dialog is open, so a burst of faults shows one dialog at a time;
        /// the logs are still written for every fault.
        /// </summary>
        private static int _errorDialogVisible;

        /// <summary>
        /// Gets a value indicating whether debug audio is enabled.
        /// </summary>
        public static bool DebugMessagesAudio { get; private set; } = false;
        /// <summary>
        /// Gets a value indicating whether debug connection is enabled.
        /// </summary>
        public static bool DebugMessagesConnect { get; private set; } = false;
        /// <summary>
        /// Gets a value indicating whether debug remote is enabled.
        /// </summary>
        public static bool DebugMessagesRemote { get; private set; } = false;
        /// <summary>
        /// Gets a value indicating whether debug screen is enabled.
        /// </summary>
        public static bool DebugMessagesScreen { get; private set; } = false;
        /// <summary>
        /// Gets a value indicating whether debug camera is enabled.
        /// </summary>
        public static bool DebugMessagesCamera { get; private set; } = false;
        /// <summary>
        /// Gets a value indicating whether the connection security prompt is bypassed.
        /// </summary>
        public static bool InsecureConnectionMode { get; private set; } = false;

        /// <summary>
        /// Registers the error handlers, prepares a pending restart and opens the main window.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Handlers are attached before any awaited work so that a failure in the restart
            // handoff or later startup steps is still logged.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            // Prevents the application from shutting down when a dialog shown before the main
            // window, such as the terms prompt, closes.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            bool preparedForRestart;
            try
            {
                // Preparation runs before the single-instance check, so the handoff state is known
                // when deciding whether to continue.
                preparedForRestart = await ElevatedRestartHandoff.PrepareAsync(e.Args);
            }
            catch (Exception ex)
            {
                ReportError("Could not complete the restart with administrator permission", ex, false);
                Shutdown();
                return;
            }

            // Insecure mode is turned on either by a pending elevated restart or by the
            // /InsecureConnection argument, matched case-insensitively.
            if (ElevatedRestartHandoff.Pending?.InsecureConnection == true
                || e.Args.Any(arg => arg.Equals("/InsecureConnection", StringComparison.OrdinalIgnoreCase)))
            {
                InsecureConnectionMode = true;
            }

            // The process continues only if it owns the instance or the running instance could be
            // resolved; otherwise it exits without opening a window.
            if (!SingleInstance.TryAcquire() && !SingleInstance.ResolveRunningInstance())
            {
                Shutdown();
                return;
            }

            TaskbarVisibility.Restore();
            // Restoring again on exit leaves the taskbar visible even if the session hid it.
            Exit += (_, _) => TaskbarVisibility.Restore();
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Terms consent is skipped for a prepared restart, since only the pre-restart process
            // asks for it.
            if (!preparedForRestart && !TermsConsentWindow.EnsureAccepted())
            {
                Shutdown();
                return;
            }

            PortableDistribution.CleanUpAfterUpdate();

            // Switched only now so that closing the main window ends the process, while earlier
            // dialogs could not.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            base.OnStartup(e);
            // Debug switches are read after the startup gates and before the main window is built,
            // so the window sees the final values.
            LoadDebugSettings();
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// Loads the debug message switches from appsettings.json.
        /// </summary>
        private static void LoadDebugSettings()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            // With no settings file, every debug switch keeps its false default.
            if (!File.Exists(path)) return;
            try
            {
                var json = File.ReadAllText(path);
                var obj = JObject.Parse(json);
                var debug = obj["Debug"];
                // A missing "Debug" section leaves all switches false; a missing key inside it
                // sets that switch to false.
                if (debug == null) return;
                DebugMessagesAudio = debug["Audio"]?.Value<bool>() ?? false;
                DebugMessagesConnect = debug["Connect"]?.Value<bool>() ?? false;
                DebugMessagesRemote = debug["Remote"]?.Value<bool>() ?? false;
                DebugMessagesScreen = debug["Screen"]?.Value<bool>() ?? false;
                DebugMessagesCamera = debug["Camera"]?.Value<bool>() ?? false;
            }
            catch { }
        }

        /// <summary>
        /// Reports an unhandled user interface exception.
        /// </summary>
        private static void OnDispatcherUnhandledException(
            object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ReportError("Unhandled user interface exception", e.Exception);
        }

        /// <summary>
        /// Reports an unhandled background thread exception.
        /// </summary>
        private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception
                ?? new Exception($"Unknown unhandled exception: {e.ExceptionObject}");
            ReportError("Unhandled background thread exception", exception);
        }

        /// <summary>
        /// Logs an unobserved task exception and marks it as observed.
        /// </summary>
        private static void OnUnobservedTaskException(
            object? sender,
            UnobservedTaskExceptionEventArgs e)
        {
            // Task faults are logged without a dialog, and marking them observed keeps them from
            // escalating further.
            ReportError("Unobserved task exception", e.Exception, showMessage: false);
            e.SetObserved();
        }

        /// <summary>
        /// Reports an unhandled exception.
        /// </summary>
        public static string ReportError(
            string context,
            Exception exception,
            bool showMessage = true)
        {
            var logPath = WriteErrorLog(context, exception);
            // The log is always written first; the dialog is skipped when suppressed or when
            // another dialog is already showing.
            if (!showMessage || Interlocked.Exchange(ref _errorDialogVisible, 1) != 0)
            {
                return logPath;
            }

            try
            {
                // The innermost exception gives the dialog a short summary, and the full chain
                // goes to the log.
                var root = exception.GetBaseException();
                var summary = root.GetType().Name + ": " + root.Message;
                MessageBox.Show(
                    $"{context}\n\n{summary}\n\nThe complete error log was saved here:\n{logPath}",
                    "GalreLor – Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // Never replace fault reporting with a secondary exception.
            }
            finally
            {
                // Cleared in finally so a failed MessageBox cannot block every later dialog.
                Interlocked.Exchange(ref _errorDialogVisible, 0);
            }

            return logPath;
        }

        /// <summary>
        /// Writes an unhandled-exception log to the local application data folder.
        /// </summary>
        private static string WriteErrorLog(string context, Exception exception)
        {
            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalreLor",
                    "CrashLogs");
                Directory.CreateDirectory(directory);

                // Milliseconds plus the process id keep names distinct, for example
                // GalreLor-20240105-141503-127-4312.log.
                var fileName = $"GalreLor-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.log";
                var path = Path.Combine(directory, fileName);
                var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

                var entry = new StringBuilder()
                    .AppendLine($"Timestamp: {DateTime.Now:O}")
                    .AppendLine($"Context: {context}")
                    .AppendLine($"Version: {version}")
                    .AppendLine($"Operating system: {Environment.OSVersion}")
                    .AppendLine($"Process: {Environment.ProcessPath}")
                    .AppendLine($"Process architecture: {RuntimeInformation.ProcessArchitecture}")
                    .AppendLine()
                    .AppendLine(exception.ToString())
                    .ToString();

                lock (ErrorLogLock)
                {
                    File.WriteAllText(path, entry, Encoding.UTF8);
                }

                return path;
            }
            catch (Exception ex)
            {
                // The returned text takes the place of the path, so callers and the dialog show
                // why no log exists instead of failing.
                return "Crash log could not be written: " + ex.Message;
            }
        }
    }
}
