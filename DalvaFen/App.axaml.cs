using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DalvaFen.ViewModels;
using DalvaFen.Views;
using Microsoft.Extensions.Logging;

namespace DalvaFen;

/// <summary>
/// The Avalonia application. It owns one <see cref="Core.App.LauncherEngine"/>, and the window is a thin shell
/// over it: it builds the <see cref="MainViewModel"/> from the engine and starts the engine in the background.
/// </summary>
public class App : Application
{
    private readonly ShellServices? _services;
    private ILogger? _logger;

    /// <summary>
    /// With this constructor _services stays null, so no window is built and the engine is never
    /// started.
    /// </summary>
    public App()
    {
    }

    public App(ShellServices services)
    {
        _services = services;
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && _services != null)
        {
            _logger = _services.LoggerFactory.CreateLogger<App>();

            // An unhandled exception on the UI thread lands in the log, so a crash leaves a trace.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
                _logger.LogCritical(e.Exception, "Unhandled exception on the UI thread");

            var engine = _services.Engine;
            var window = new MainWindow();
            var bridge = new WindowServices(window, _services.LoggerFactory.CreateLogger<WindowServices>());
            // Engine updates may arrive from the background task started below, so the view model
            // gets a way to post work to the UI thread.
            window.DataContext = new MainViewModel(engine, bridge, action => Dispatcher.UIThread.Post(action));

            // The engine is told each time the window is activated.
            window.Activated += (_, _) => engine.NotifyWindowActivated();

            desktop.MainWindow = window;

            // A second launch asks for the window instead of starting another runtime; the request is
            // dispatched to the UI thread.
            _services.Instance.ActivationRequested += (_, _) =>
                Dispatcher.UIThread.Post(() => BringToFront(window));

            // Runs on the thread pool so engine startup does not hold up the UI thread. By this
            // point the window, activation and second-start handlers are already wired.
            _ = Task.Run(() => engine.StartAsync(CancellationToken.None));
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Shows the window and puts it on top. A minimized window is restored first; the Topmost pulse forces the
    /// window to the front for the user who asked for it by starting the program again.
    /// </summary>
    private void BringToFront(Window window)
    {
        // A failure here is logged instead of escaping the posted callback on the UI thread.
        try
        {
            if (!window.IsVisible)
            {
                window.Show();
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            _logger?.LogInformation("A second start asked for the window; brought it to the front");
        }
        catch (Exception e)
        {
            _logger?.LogError(e, "Could not bring the window to the front");
        }
    }
}
