/*
 * Dialog with two checkboxes, for protection and for starting at sign-in. Continue sets
 * DialogResult to true, which closes a window opened with ShowDialog, and the caller then reads
 * both properties.
 */
using System.Windows;

namespace PacketHound.UI;

public partial class WelcomeWindow : Window
{
    public WelcomeWindow()
    {
        InitializeComponent();
        ThemeManager.Attach(this);
    }

    public bool TurnOnProtection => ProtectionBox.IsChecked == true;
    public bool StartAtSignIn => StartBox.IsChecked == true;

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
