/*
 * Starts the Avalonia desktop app at most once per Windows user and reports startup failures. Main
 * first hooks unhandled exceptions, then takes a named mutex keyed by the user's SID and quietly
 * returns if another process already holds it. Otherwise it runs the classic desktop lifetime,
 * which ends only on an explicit shutdown call. A failure is written to a report file under local
 * application data and, on Windows, shown in a native message box that gives the report path.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Controls;

namespace InstanceControl.Windows.App;

internal static class Program
{
    /// <summary>
    /// The Global namespace makes the name match across sessions. The appended user SID keeps
    /// different users from blocking each other.
    /// </summary>
    private const string SingleInstanceMutexPrefix = "Global\\InstanceControl.Windows.App.v1.";
    private const uint MessageBoxOk = 0x00000000;
    /// <summary>
    /// Passed alone as the message box style. OK is zero, so this gives an error icon with the
    /// default OK button.
    /// </summary>
    private const uint MessageBoxIconError = 0x00000010;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(IntPtr windowHandle, string text, string caption, uint type);

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // This is hooked before anything else, so exceptions that escape any thread are reported
        // too. Exception objects that are not Exception instances are ignored.
        AppDomain.CurrentDomain.UnhandledException += static (_, eventArgs) =>
        {
            if (eventArgs.ExceptionObject is Exception exception)
            {
                ReportFatalFailure("app-domain", exception, showDialog: true);
            }
        };

        try
        {
            // The using keeps the mutex held while the app runs and disposes it when Main returns.
            using var singleInstance = AcquireSingleInstance();
            if (singleInstance is null)
            {
                // A second instance exits silently, leaving the exit code at 0.
                return;
            }

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception exception)
        {
            ReportFatalFailure("main", exception, showDialog: true);
            Environment.ExitCode = 1;
        }
    }

    private static Mutex? AcquireSingleInstance()
    {
        if (!OperatingSystem.IsWindows())
        {
            // This unnamed mutex gives no cross-process exclusion off Windows. It only gives Main
            // a non-null value.
            return new Mutex(true);
        }

        // created is false when the name already exists, and then this thread does not get
        // ownership, so the handle is simply closed.
        var mutex = new Mutex(true, SingleInstanceMutexPrefix + CurrentWindowsUserSid(), out var created);
        if (created)
        {
            return mutex;
        }

        mutex.Dispose();
        return null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string CurrentWindowsUserSid()
    {
        // If the SID is missing, the exception reaches Main's catch and is reported under the
        // "main" stage.
        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        return identity.User?.Value
            ?? throw new UnauthorizedAccessException("The current Windows user SID is unavailable for single-instance locking.");
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect();

    private static void ReportFatalFailure(string stage, Exception exception, bool showDialog)
    {
        // The file is written before the dialog checks, so a report exists even when no dialog is
        // shown.
        var reportPath = TryWriteFailureReport(BuildFailureReport(stage, exception));
        if (!showDialog || !OperatingSystem.IsWindows())
        {
            return;
        }

        var dialog = new StringBuilder()
            .AppendLine("Instance Control could not start.")
            .AppendLine()
            .AppendLine($"Stage: {stage}")
            .AppendLine($"Exception: {exception.GetType().FullName}")
            .AppendLine($"HResult: 0x{exception.HResult:X8}")
            .AppendLine($"Message: {BoundedLine(exception.Message, 1200)}");
        if (reportPath is not null)
        {
            dialog.AppendLine()
                .AppendLine($"Diagnostic report: {reportPath}");
        }

        MessageBoxW(IntPtr.Zero, dialog.ToString(), "Instance Control startup error", MessageBoxIconError);
    }

    private static string BuildFailureReport(string stage, Exception exception)
    {
        var builder = new StringBuilder()
            .AppendLine($"timestamp_utc={DateTimeOffset.UtcNow:O}")
            .AppendLine($"stage={stage}");
        // Walks the inner-exception chain from the outermost exception inward, writing one block
        // per level.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            builder.AppendLine($"exception_type={current.GetType().FullName}")
                .AppendLine($"hresult=0x{current.HResult:X8}")
                .AppendLine($"message={BoundedLine(current.Message, 2000)}");
            if (!string.IsNullOrWhiteSpace(current.StackTrace))
            {
                builder.AppendLine("stack_trace_begin")
                    .AppendLine(BoundedText(current.StackTrace, 12000))
                    .AppendLine("stack_trace_end");
            }
        }

        return builder.ToString();
    }

    private static string? TryWriteFailureReport(string report)
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InstanceControl",
                "Diagnostics");
            Directory.CreateDirectory(root);
            // The file name is fixed, so each failure overwrites the previous report.
            var path = Path.Combine(root, "startup-failure.log");
            File.WriteAllText(path, report, new UTF8Encoding(false));
            return path;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException)
        {
            // Null leaves out the report-path line in the dialog. Other exception types still
            // propagate.
            return null;
        }
    }

    /// <summary>
    /// Line breaks become spaces so a message stays on one key=value line.
    /// </summary>
    private static string BoundedLine(string? value, int maximumLength)
        => BoundedText(value, maximumLength).Replace('\r', ' ').Replace('\n', ' ');

    private static string BoundedText(string? value, int maximumLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "<none>";
        }

        return value.Length <= maximumLength ? value : value[..maximumLength];
    }
}
