/*
 * Shows a tray icon whose image, tooltip and menu follow the controller's protection, quiet-mode,
 * pending, deferred and update state. Menu, left and balloon clicks go back to the controller or
 * to the window actions passed in. StateChanged and Updates.Changed both call Update, which works
 * out every visible item and the tooltip again from scratch. All balloons share one click action,
 * _balloonClick, which is set just before a balloon is shown and cleared when it is clicked or
 * closed. Menu actions that change protection run through Change, so an exception becomes an error
 * balloon instead of escaping the click handler.
 */
using System.Windows;
using PacketHound.Core;
using WinForms = System.Windows.Forms;

namespace PacketHound.UI;

/// <summary>The system tray icon, with a menu for pausing protection.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Controller _controller;
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ToolStripMenuItem _pauseItem;
    private readonly WinForms.ToolStripMenuItem _resumeItem;
    private readonly WinForms.ToolStripMenuItem _updateItem;
    private readonly WinForms.ToolStripMenuItem _deferredItem;
    private readonly WinForms.ToolStripMenuItem _quietItem;
    private readonly WinForms.ToolStripMenuItem _quietOffItem;
    /// <summary>
    /// Loaded once from the application's resources and disposed in Dispose.
    /// </summary>
    private readonly System.Drawing.Icon _onIcon = LoadIcon("PacketHound.ico");
    private readonly System.Drawing.Icon _pausedIcon = LoadIcon("PacketHound-paused.ico");
    /// <summary>
    /// A single slot for every balloon, so each new balloon replaces the action of the one before
    /// it.
    /// </summary>
    private Action? _balloonClick;
    /// <summary>
    /// The last LastError value seen by Update, kept so the same message isn't announced twice in a
    /// row.
    /// </summary>
    private string? _announcedError;
    private readonly Action _openMain;
    private readonly Action _openDeferred;
    private readonly Action _exit;

    public TrayIcon(Controller controller, Action openMain, Action openDeferred, Action exit)
    {
        _controller = controller;
        _openMain = openMain;
        _openDeferred = openDeferred;
        _exit = exit;

        var menu = new WinForms.ContextMenuStrip();

        var open = new WinForms.ToolStripMenuItem("Open PacketHound", null, (_, _) => openMain());
        open.Font = new System.Drawing.Font(open.Font, System.Drawing.FontStyle.Bold);

        _pauseItem = new WinForms.ToolStripMenuItem("Pause protection");
        // Each iteration captures its own duration, so every submenu item pauses for its own
        // length.
        foreach (var (label, duration) in Controller.PauseChoices)
            _pauseItem.DropDownItems.Add(new WinForms.ToolStripMenuItem(label, null, (_, _) => Change(() => _controller.PauseProtection(duration))));

        _resumeItem = new WinForms.ToolStripMenuItem("Turn protection on", null, (_, _) => Change(_controller.EnableProtection));

        _quietItem = new WinForms.ToolStripMenuItem("Quiet mode (don't ask)")
        {
            ToolTipText = "New apps stay blocked without asking, and are listed so you can decide later.",
        };
        foreach (var (label, duration) in Controller.QuietChoices)
            _quietItem.DropDownItems.Add(new WinForms.ToolStripMenuItem(label, null, (_, _) => Change(() => _controller.StartQuiet(duration))));

        _quietOffItem = new WinForms.ToolStripMenuItem("Stop quiet mode", null, (_, _) => Change(_controller.StopQuiet));

        // Hidden until Update finds an available update and sets the item's text.
        _updateItem = new WinForms.ToolStripMenuItem("", null, (_, _) => OpenDownloadPage()) { Visible = false };

        _deferredItem = new WinForms.ToolStripMenuItem("", null, (_, _) => _openDeferred()) { Visible = false };

        menu.Items.Add(open);
        menu.Items.Add(_deferredItem);
        menu.Items.Add(_updateItem);
        menu.Items.Add(_quietItem);
        menu.Items.Add(_quietOffItem);
        menu.Items.Add(_pauseItem);
        menu.Items.Add(_resumeItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(new WinForms.ToolStripMenuItem("Exit", null, (_, _) => exit()));

        // Shown at once. Its image and tooltip are first set by the Update call at the end of the
        // constructor.
        _icon = new WinForms.NotifyIcon
        {
            ContextMenuStrip = menu,
            Visible = true,
        };

        // Clicking once with an alert waiting brings it to the front; otherwise it opens the window.
        _icon.MouseClick += (_, e) =>
        {
            // Right clicks are left to the context menu. A left click picks a waiting prompt
            // first, then deferred apps, then the main window.
            if (e.Button != WinForms.MouseButtons.Left) return;
            if (controller.PendingCount > 0) controller.ShowPrompt();
            else if (controller.Deferred.Count > 0) _openDeferred();
            else openMain();
        };

        controller.StateChanged += (_, _) => Update();

        // The tray is normally where the user spots a waiting prompt or a pending update.
        controller.Updates.Changed += (_, _) => Update();
        controller.Updates.Announce += (_, update) =>
        {
            _balloonClick = OpenDownloadPage;
            _icon.ShowBalloonTip(10000, $"PacketHound {update.Version} is available", "Click here to open the download page.", WinForms.ToolTipIcon.Info);
        };

        // An installer was just allowed. If it still fails, the balloon offers to pause protection briefly.
        controller.InstallerAllowed += (_, name) =>
        {
            _balloonClick = () => Change(() => controller.PauseProtection(TimeSpan.FromMinutes(5)));
            _icon.ShowBalloonTip(15000, $"{name} is allowed", "If the installer says it failed, click here to pause protection for 5 minutes, then run it again.", WinForms.ToolTipIcon.Info);
        };

        // Programs the user allowed whose signer has changed since.
        controller.SignaturesChanged += (_, changes) =>
        {
            _balloonClick = _openDeferred;
            // The first change names the balloon. With two changes the body reads "X and 1 other",
            // and with five it reads "X and 4 others".
            var first = changes[0];
            var firstName = AppDetails.For(first.Path).DisplayName;
            string title, body;
            if (changes.Count == 1)
            {
                title = $"{firstName} has changed";
                body = $"When you allowed it, it was {first.RecordedText}. Now it {first.NowText}. Click to review it on the Rules tab.";
            }
            else
            {
                title = $"{changes.Count} programs you allowed have changed";
                body = $"{firstName} and {(changes.Count == 2 ? "1 other" : $"{changes.Count - 1} others")} aren't signed by the same company as when you allowed them. Click to review them on the Rules tab.";
            }
            // Long bodies are cut to 250 characters plus an ellipsis, so a 300-character body
            // shows only its first 250.
            _icon.ShowBalloonTip(20000, title, body.Length > 250 ? body[..250] + "…" : body, WinForms.ToolTipIcon.Warning);
        };

        // A balloon only gets its click handler while it's up, so stale handlers can't act later.
        _icon.BalloonTipClicked += (_, _) => { var action = _balloonClick; _balloonClick = null; action?.Invoke(); };
        // Clearing the action on close means a click on some later balloon can't run this one's
        // action.
        _icon.BalloonTipClosed += (_, _) => _balloonClick = null;

        Update();
    }

    private void OpenDownloadPage()
    {
        try { UpdateService.OpenDownloadPage(); }
        catch (Exception ex) { Log.Error("Could not open the download page", ex); }
    }

    /// <summary>Runs a menu action, reporting a failure in a balloon.</summary>
    private void Change(Action change)
    {
        try { change(); }
        catch (Exception ex)
        {
            Log.Error("Changing protection from the tray failed", ex);
            // The error balloon has no action, so it also clears any action left by an earlier
            // balloon.
            _balloonClick = null;
            _icon.ShowBalloonTip(5000, "PacketHound", ex.Message, WinForms.ToolTipIcon.Error);
        }
    }

    private void Update()
    {
        var on = _controller.ProtectionEnabled;
        _icon.Icon = on ? _onIcon : _pausedIcon;
        // When paused until 3:30 PM the tip reads "PacketHound · paused until 3:30 PM" in the
        // short time format. With no end time it only says "paused".
        var tip = on ? "PacketHound · protection on" : $"PacketHound · paused{(_controller.PausedUntil is { } until ? $" until {until:t}" : "")}";
        var quiet = on && _controller.IsQuiet;
        if (quiet) tip += " · quiet";
        // Quiet mode is offered only while protection is on and quiet mode is off. The stop item
        // shows whenever quiet is true, which needs protection on.
        _quietItem.Visible = on && !quiet;
        _quietOffItem.Visible = quiet;
        // Pending prompts and deferred apps are counted together, so 2 pending and 3 deferred add
        // " · 5 waiting".
        var waiting = _controller.PendingCount + _controller.Deferred.Count;
        if (waiting > 0) tip += $" · {waiting} waiting";
        // The tooltip text is cut to 63 characters.
        _icon.Text = tip.Length > 63 ? tip[..63] : tip;

        var deferred = _controller.Deferred.Count;
        _deferredItem.Visible = deferred > 0;
        // The text is set even while the item is hidden, so it is already current when the item
        // appears.
        _deferredItem.Text = deferred == 1 ? "1 app waiting for your decision…" : $"{deferred} apps waiting for your decision…";

        _pauseItem.Visible = on;
        _resumeItem.Visible = !on;

        var update = _controller.Updates.Available;
        _updateItem.Visible = update != null;
        if (update != null) _updateItem.Text = $"Download PacketHound {update.Version}…";

        // Only a new problem is announced, so the same one isn't shown again on every change.
        var error = _controller.LastError;
        // The error is compared by value, and _announcedError follows LastError even when it is
        // null. So the errors "A", "A" give one balloon, while "A", null, "A" give two.
        if (error != null && error != _announcedError)
        {
            _balloonClick = _openMain;
            _icon.ShowBalloonTip(10000, "PacketHound", error.Length > 250 ? error[..250] + "…" : error, WinForms.ToolTipIcon.Error);
        }
        _announcedError = error;
    }

    private static System.Drawing.Icon LoadIcon(string name)
    {
        // Reads the named icon from the Assets folder of the application's resources through a
        // pack URI.
        using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/" + name))!.Stream;
        // The icon is sized to the system's small icon size, which is what the tray shows.
        return new System.Drawing.Icon(stream, WinForms.SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        // The icon is hidden first so it leaves the notification area before the NotifyIcon and
        // both icons are disposed.
        _icon.Visible = false;
        _icon.Dispose();
        _onIcon.Dispose();
        _pausedIcon.Dispose();
    }
}
