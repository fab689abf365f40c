using System.Windows;
using System.Windows.Controls;
using PacketHound.Core;

namespace PacketHound.UI;

/// <summary>
/// Changes one rule: allow or block, which connections, which port and for how long, starting from
/// the rule as it is. What was typed is checked as it is typed, the same way the prompt's choices are.
/// </summary>
public partial class RuleEditWindow : Window
{
    private readonly Controller _controller;
    private readonly FirewallRuleInfo _rule;
    private readonly List<FirewallRuleInfo> _others;
    private readonly bool _loading;

    /// <summary>The rule's name once saved; an edit can give it a new one.</summary>
    public string? SavedRuleName { get; private set; }

    /// <param name="rulesForProgram">The program's rules, this one among them.</param>
    public RuleEditWindow(Controller controller, FirewallRuleInfo rule, List<FirewallRuleInfo> rulesForProgram)
    {
        _loading = true;
        InitializeComponent();
        ThemeManager.Attach(this);
        _controller = controller;
        _rule = rule;
        _others = rulesForProgram.Where(r => r.Name != rule.Name).ToList();

        TitleText.Text = rule.DisplayName;
        PathText.Text = rule.ApplicationName;
        (rule.Allow ? AllowButton : BlockButton).IsChecked = true;
        ScopeBox.SelectedIndex = rule.Destination is { } destination ? 1 + (int)destination.Scope : 0;
        TargetBox.Text = rule.Destination?.Target ?? "";
        ProtocolBox.SelectedIndex = rule.Port is null ? 0 : rule.Port.Protocol == RulePort.Tcp ? 1 : 2;
        PortBox.Text = rule.Port?.Port.ToString() ?? "";
        if (rule.Expires is { } expires)
        {
            // Kept as it is unless another choice is made, so editing the rule doesn't move its end.
            KeepEndItem.Content = "Until " + TimeText.When(expires);
            KeepEndItem.Visibility = Visibility.Visible;
        }
        DurationBox.SelectedItem = rule.IsTemporary ? UntilQuitItem : rule.Expires is not null ? KeepEndItem : DurationBox.Items[0];

        _loading = false;
        Refresh();
    }

    private void Field_Changed(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>The rule as the form now reads, or null while part of it doesn't add up.</summary>
    private RuleEdit? Current(out string? targetError, out string? portError)
    {
        targetError = portError = null;
        RuleDestination? destination = null;
        if (ScopeBox.SelectedItem is ComboBoxItem { Tag: string scope })
        {
            destination = RuleDestination.Parse(Enum.Parse<RuleScope>(scope), TargetBox.Text, out targetError);
            if (destination is null) return null;
        }
        RulePort? port = null;
        if (ProtocolBox.SelectedItem is ComboBoxItem { Tag: string protocol })
        {
            port = RulePort.Parse(int.Parse(protocol), PortBox.Text, out portError);
            if (port is null) return null;
        }
        var duration = DurationBox.SelectedItem;
        DateTime? expires = duration == HourItem ? DateTime.Now.AddHours(1)
            : duration == TodayItem ? DateTime.Today.AddDays(1)
            : duration == KeepEndItem ? _rule.Expires : null;
        return new RuleEdit(AllowButton.IsChecked == true, destination, port, duration == UntilQuitItem, expires);
    }

    private void Refresh()
    {
        if (_loading) return;
        TargetBox.Visibility = ScopeBox.SelectedIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        PortBox.Visibility = ProtocolBox.SelectedIndex > 0 ? Visibility.Visible : Visibility.Collapsed;

        var edit = Current(out var targetError, out var portError);
        Show(TargetError, targetError);
        Show(PortError, portError);
        SaveButton.IsEnabled = edit is not null;

        // What the save takes away besides this rule, as Controller.EditRuleAsync does it: nothing while
        // the rule keeps its destination and port, all of the program's other rules for a rule about
        // the whole program, and otherwise the rule already there for the same destination and port.
        var replaced = edit is null || RuleDestination.Same(_rule.Destination, edit.Destination) && Equals(_rule.Port, edit.Port) ? []
            : edit.Destination is null && edit.Port is null ? _others
            : _others.Where(r => RuleDestination.Same(r.Destination, edit.Destination) && Equals(r.Port, edit.Port)).ToList();
        Show(ReplaceNote, replaced.Count == 0 ? null
            : "Saving replaces " + (replaced.Count == 1 ? "the program's other rule" : $"{replaced.Count} of the program's other rules") + ": "
              + string.Join(", ", replaced.Select(r => (r.Allow ? "allow " : "block ") + RuleScopeText.For(r.Destination, r.Port, "any connection"))) + ".");
    }

    private static void Show(TextBlock block, string? text)
    {
        block.Text = text ?? "";
        block.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Current(out _, out _) is not { } edit) return;
        SaveButton.IsEnabled = false;
        Show(SaveError, null);
        try
        {
            SavedRuleName = await _controller.EditRuleAsync(_rule, edit);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log.Error("Could not change the rule", ex);
            Show(SaveError, "Could not save the rule: " + ex.Message);
            SaveButton.IsEnabled = true;
        }
    }
}
