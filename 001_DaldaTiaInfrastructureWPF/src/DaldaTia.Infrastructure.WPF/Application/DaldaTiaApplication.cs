using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DaldaTia.Infrastructure.Extensions;

namespace DaldaTia.Infrastructure.WPF;

/// <summary>
/// Template Method — the application entry point. The boilerplate WPF startup
/// every app repeated runs from this one place, and each app fills in
/// only the pieces that actually vary. <see cref="OnStartup"/> is the template:
/// initialize settings, wire exception handlers, then show a brief
/// splash/about window that auto-closes and hands off to the owning app's main
/// window; the app-specific bits are abstracted as hooks —
/// <see cref="CreateMainWindow"/>, <see cref="DefaultAppName"/> (the
/// AssemblyName fallback), <see cref="InitializeSettings"/>, and the optional
/// <see cref="TryRunHeadless"/> command-line entry point.
/// </summary>
public abstract class DaldaTiaApplication : Application
{
    /// <summary>
    /// The fallback application name, used only when the entry assembly name
    /// can't be read.
    /// </summary>
    protected abstract string DefaultAppName { get; }

    /// <summary>The app's main window, built (not yet shown) by <see cref="ShowSplashThenMainWindow"/>.</summary>
    protected abstract Window CreateMainWindow();

    /// <summary>
    /// Initialize the app's settings registry. Receives the running company
    /// (the entry assembly's <c>AssemblyCompanyAttribute</c>, or
    /// <c>"DaldaTia"</c> when blank) and the display name resolved in
    /// <see cref="OnStartup"/>.
    /// </summary>
    protected abstract void InitializeSettings(string companyName, string appName);

    /// <summary>
    /// How long the splash window stays open before handing off to the main
    /// window. Overridable per app; defaults to a brief 250 ms.
    /// </summary>
    protected virtual int SplashDurationMilliseconds => 250;

    /// <summary>
    /// Optional command-line/headless entry point, run before the GUI starts.
    /// Return <c>true</c> if handled (the app then shuts down with
    /// <see cref="Environment.ExitCode"/>); the default returns
    /// <c>false</c> (no headless mode).
    /// </summary>
    protected virtual bool TryRunHeadless(StartupEventArgs e) => false;

    /// <summary>
    /// The template: headless check first (via <see cref="TryRunHeadless"/>),
    /// then a single shared exception wiring, settings init, and the
    /// splash/about-then-main-window flow.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Raises the Startup event before the template runs, so Startup handlers wired in XAML
        // still run even when headless mode shuts the app down.
        base.OnStartup(e);

        // Headless mode runs before the exception handlers and settings exist, so it gets neither.
        // Shutdown uses whatever exit code the hook left in Environment.ExitCode.
        if (TryRunHeadless(e))
        {
            Shutdown(Environment.ExitCode);
            return;
        }

        // Attached before settings and window creation, so the handlers are already in place for
        // faults raised by those steps.
        AttachUnhandledExceptionHandlers();

        var entryAssembly = Assembly.GetEntryAssembly();
        var company = entryAssembly?.GetCompany();

        // This is the assembly's simple name, so MyApp.exe yields "MyApp".
        var appName = entryAssembly?.GetName()?.Name;

        // Whitespace-only values count as missing, just like null.
        InitializeSettings(
            string.IsNullOrWhiteSpace(company) ? "DaldaTia" : company!,
            string.IsNullOrWhiteSpace(appName) ? DefaultAppName : appName!);

        ShowSplashThenMainWindow();
    }

    /// <summary>
    /// Wires the WPF Dispatcher, AppDomain, and unobserved-Task exception
    /// handlers to the shared messagebox.
    /// </summary>
    protected void AttachUnhandledExceptionHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    /// <summary>
    /// Builds (but doesn't yet show) the app's main window, shows the branded
    /// splash/about window, then — once the splash has displayed for
    /// <see cref="SplashDurationMilliseconds"/> — closes the splash and shows
    /// the main window. The splash closes before the main window is shown, so
    /// they never overlap.
    /// </summary>
    private void ShowSplashThenMainWindow()
    {
        // Created before the splash because the first Window instantiated becomes
        // Application.MainWindow. Creating it first keeps the splash from taking that role. Its
        // Title also labels the splash.
        var mainWindow = CreateMainWindow();
        // Topmost so the branded splash stays visible during the brief
        // startup pass even if another window was focused when
        // launched — it closes before the main window is shown, so this
        // never blocks the user afterwards.
        var splash = new DaldaTiaSplashAboutWindow(mainWindow.Dispatcher.Invoke(() => mainWindow.Title))
        {
            Topmost = true
        };

        splash.Show();
        splash.Activate();

        // The wait runs on a pool thread so the UI thread stays free to render the splash. Both
        // windows belong to the UI thread, so every call on them is marshalled back through a
        // Dispatcher.
        Task.Run(() =>
        {
            System.Threading.Thread.Sleep(SplashDurationMilliseconds);
            splash.Dispatcher.Invoke(() => splash.Close());
        }).ContinueWith(_ => Dispatcher.Invoke(() =>
        {
            // Runs only after the splash Close call has returned, which keeps the two windows from
            // overlapping.
            mainWindow.Show();
            mainWindow.Activate();
        }));
    }

    public static Window? GetOwnerWindow()
    {
        // Resolves the window currently owning any modal dialog: the active
        // app window, falling back to the application's own MainWindow.
        return Current
                   ?.Windows
                   ?.OfType<Window>()
                   .SingleOrDefault(window => window.IsActive)
               ?? Current?.MainWindow;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        DaldaTiaMessageBoxWindow.ShowExceptionMessageBox(
            GetOwnerWindow(), "Unhandled UI exception!", e.Exception.Message, e.Exception.ToString());
        // Marks the exception handled, so the app keeps running after a UI exception.
        e.Handled = true;
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Raised on the failing thread: the report is shown on the UI thread, before the process ends.
        if (e.ExceptionObject is Exception exception)
        {
            // Invoke blocks the failing thread until the report has been shown. Exception objects
            // that are not Exception instances are not reported.
            Dispatcher.Invoke(() => DaldaTiaMessageBoxWindow.ShowExceptionMessageBox(
                GetOwnerWindow(), "Unhandled Non-UI exception!", exception.Message, exception.ToString()));
        }
    }

    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        // Raised on the finalizer thread: the report is queued to the UI thread without holding it up.
        Dispatcher.BeginInvoke(() => DaldaTiaMessageBoxWindow.ShowExceptionMessageBox(
            GetOwnerWindow(), "Unhandled Task Scheduler exception!", e.Exception.Message, e.Exception.ToString()));
        // Marking it observed keeps an escalation policy from ending the process.
        e.SetObserved();
    }
}
