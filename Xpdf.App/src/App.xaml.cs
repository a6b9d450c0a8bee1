/*
 * Starts the WPF application by hooking unhandled-exception handlers, opening a log session,
 * creating a report client only when a product key is set in the environment, showing the main
 * window and starting a background update check. Shutdown reverses this: it cancels the update
 * check, disposes the clients and unhooks the handlers. Unhandled errors go to a critical log file
 * that receives only a redacted message.
 */
using System.Threading;
using System.Windows;
using Xpdf.App.Diagnostics;
using Xpdf.App.Update;
using XLab.Report.Client;

namespace Xpdf.App;

public partial class App : Application
{
    /// <summary>
    /// Shared with CheckForUpdatesAsync; OnExit cancels it so that a pending check ends in the
    /// filtered catch rather than being logged as an error.
    /// </summary>
    private readonly CancellationTokenSource _updateCancellation = new CancellationTokenSource();
    private readonly AutomaticUpdateService _updates = new AutomaticUpdateService();

    public XpdfLogSession? LogSession
    {
        get;
        private set;
    }

    public XpdfReportApi? Reports
    {
        get;
        private set;
    }

    protected override void OnStartup(
        StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        LogSession = new XpdfLogSession();

        string? reportKey =
            Environment.GetEnvironmentVariable(
                "XLAB_REPORT_PRODUCT_KEY");

        // With a missing, empty or whitespace key, Reports stays null and is skipped on exit.
        if (!string.IsNullOrWhiteSpace(reportKey))
        {
            Reports =
                new XpdfReportApi(
                    reportKey);
        }

        base.OnStartup(e);

        MainWindow window = new MainWindow();
        window.Show();
        // Not awaited, so the window opens at once; failures are handled inside
        // CheckForUpdatesAsync.
        _ = CheckForUpdatesAsync();

        if (e.Args.Length != 0)
        {
            // Only the first command-line argument is opened, and any further arguments are
            // ignored.
            window.OpenDocumentAsync(e.Args[0]);
        }
    }

    protected override void OnExit(
        ExitEventArgs e)
    {
        _updateCancellation.Cancel();
        _updateCancellation.Dispose();
        Reports?.Dispose();
        LogSession?.Dispose();
        AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        base.OnExit(e);
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            await _updates.CheckAndDownloadAsync(_updateCancellation.Token);
        }
        catch (OperationCanceledException) when (_updateCancellation.IsCancellationRequested)
        {
            // Application is closing.
        }
        catch (Exception exception)
        {
            // Any other failure is logged with a redacted message, and the fixed text is used when
            // Sanitize returns null.
            LogSession?.Write(
                BinaryLogLevel.Error,
                6101,
                "Update.Check",
                XpdfLogRedaction.Sanitize(exception.Message) ?? "Update check failed");
        }
    }

    private static void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        =>
        WriteCriticalLog(
            "Wpf.Dispatcher",
            e.Exception);

    /// <summary>
    /// ExceptionObject need not be an Exception, and in that case null is passed on.
    /// </summary>
    private static void OnDomainUnhandledException(
        object sender,
        UnhandledExceptionEventArgs e)
        =>
        WriteCriticalLog(
            "AppDomain.UnhandledException",
            e.ExceptionObject as Exception);

    private static void WriteCriticalLog(
        string context,
        Exception? exception)
    {
        // A new exception that is never thrown carries only the redacted message, which keeps the
        // original stack trace and inner exceptions out of the log file.
        InvalidOperationException? sanitizedException =
            exception == null
                ? null
                : new InvalidOperationException(
                    XpdfLogRedaction.Sanitize(exception.Message));

        CriticalLogFile.TryWrite(
            XpdfLogSession.CriticalLogPath,
            context,
            sanitizedException);
    }
}
