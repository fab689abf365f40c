using System.Windows;
using PacketHound.Core;

namespace PacketHound.UI;

/// <summary>
/// The start: the controller, the first-run welcome, the tray icon and the main window. Closing the
/// window leaves PacketHound in the tray; only the tray's Exit ends it.
/// </summary>
public partial class App : Application
{
    private Controller? _controller;
    private TrayIcon? _tray;
    private MainWindow? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try { Settings.SecureDataDirectory(); }
        catch (Exception ex) { Log.Error("Could not secure the data folder", ex); }

        var controller = _controller = new Controller(Dispatcher);
        ThemeManager.Set(controller.Settings.Theme);
        if (!controller.Settings.FirstRunCompleted)
        {
            Welcome(controller);
        }
        controller.Start();
        _tray = new TrayIcon(controller, () => OpenMain(), () => OpenMain().ShowDeferred(), Quit);
        OpenMain();
    }

    /// <summary>The first run's choices, acted on; the welcome isn't shown again either way.</summary>
    private static void Welcome(Controller controller)
    {
        var welcome = new WelcomeWindow();
        try
        {
            if (welcome.ShowDialog() == true)
            {
                if (welcome.TurnOnProtection) controller.EnableProtection();
                if (welcome.StartAtSignIn) AutoStart.Enable();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not apply the first-run choices", ex);
            MessageBox.Show(ex.Message, "PacketHound", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        controller.Settings.FirstRunCompleted = true;
        try { controller.Settings.Save(); }
        catch (Exception ex) { Log.Error("Could not save settings", ex); }
    }

    /// <summary>Shows the main window, the one already open if there is one.</summary>
    private MainWindow OpenMain()
    {
        if (_main is null)
        {
            _main = new MainWindow(_controller!);
            _main.Closed += (_, _) => _main = null;
        }
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
        return _main;
    }

    private void Quit()
    {
        _controller?.Shutdown();
        _tray?.Dispose();
        Shutdown();
    }
}
