using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using PacketHound.Core;

namespace PacketHound.UI
{
    /// <summary>
    /// Creates or changes one entry in <c>hosts</c>. The screen is an ordinary
    /// host rule in miniature, and names are checked the way a host rule is.
    /// </summary>
    public partial class HostsEntryWindow : Window
    {
        /// <summary>
        /// A name matches a domain exactly or as a subdomain: "update.microsoft.com" matches,
        /// "notmicrosoft.com" does not.
        /// </summary>
        private static readonly string[] MicrosoftDomains =
        {
            "microsoft.com", "windows.com", "windowsupdate.com", "live.com", "msn.com",
            "bing.com", "office.com", "office.net", "skype.com"
        };

        private readonly HostsFile _file;
        private readonly HostsEntry? _entry;
        private readonly bool _loading;

        /// <summary>The changed <c>hosts</c> when the user saves; otherwise null.</summary>
        public HostsEdit? Result { get; private set; }

        /// <param name="file">The <c>hosts</c> being edited, for spotting names that are already there.</param>
        /// <param name="entry">The entry to change, or null to create one.</param>
        /// <param name="names">Names to start a new entry with, such as those from the activity list.</param>
        public HostsEntryWindow(HostsFile file, HostsEntry? entry, IEnumerable<string>? names = null)
        {
            // Setting the fields below fires the change handlers; _loading keeps them from
            // validating a half-filled form.
            _loading = true;
            InitializeComponent();
            ThemeManager.Attach(this);

            _file = file;
            _entry = entry;

            TitleText.Text = entry == null ? "Add a hosts entry" : $"Change the entry on line {entry.LineNumber}";
            // An existing entry's own names take precedence over any names passed in.
            NamesBox.Text = string.Join(Environment.NewLine, entry?.Names ?? names ?? Array.Empty<string>());
            bool blocks = entry == null || entry.Address == "0.0.0.0";
            ActionBox.SelectedIndex = blocks ? 0 : 1;
            AddressBox.Text = blocks ? "" : entry!.Address;
            CommentBox.Text = entry?.Comment ?? "";
            EnabledBox.IsChecked = entry?.Enabled ?? true;

            ShowAddress();
            if (entry == null && names != null)
            {
                NamesHint.Text += " Names from the Activity list are what the app looked up when Windows remembers it; otherwise they come from the server's address, which may not be the name the app uses.";
            }

            // One Refresh once every field is set, so the first errors and warnings shown are for
            // the whole form.
            _loading = false;
            Refresh();
            // Focus waits for Loaded; the caret goes to the end so typing adds to the names
            // already there.
            Loaded += (_, _) =>
            {
                NamesBox.Focus();
                NamesBox.CaretIndex = NamesBox.Text.Length;
            };
        }

        /// <summary>Whether the entry blocks the name rather than answering with a real address.</summary>
        private bool Blocks => ActionBox.SelectedIndex == 0;

        private void ShowAddress()
        {
            var visibility = Blocks ? Visibility.Collapsed : Visibility.Visible;
            AddressLabel.Visibility = AddressBox.Visibility = visibility;
        }

        private void Action_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            ShowAddress();
            Refresh();
            // Switching to a redirect with no address yet moves straight to the address box.
            if (!Blocks && AddressBox.Text.Length == 0) AddressBox.Focus();
        }

        private void Field_Changed(object sender, TextChangedEventArgs e) => Refresh();

        private void Field_Click(object sender, RoutedEventArgs e) => Refresh();

        /// <summary>
        /// The names as they'd be saved, validated the same way a host rule is —
        /// so nothing written here means anything different from what the rules
        /// page would accept.
        /// </summary>
        private List<string>? ParseNames(out string? error)
        {
            error = null;
            var names = new List<string>();
            // Names may be separated by whitespace, commas or semicolons; empty pieces are
            // dropped.
            foreach (var token in NamesBox.Text.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var destination = RuleDestination.Parse(RuleScope.Host, token, out var problem);
                if (destination == null)
                {
                    // The first bad name stops parsing. A name over 60 characters is shown as its
                    // first 57 plus "…".
                    error = "“" + (token.Length > 60 ? token[..57] + "…" : token) + "”: " + (problem ?? "not a host name");
                    return null;
                }
                // Duplicates are dropped ignoring case; the first spelling and the original order
                // are kept.
                if (!names.Contains(destination.Target, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(destination.Target);
                }
            }
            return names;
        }

        /// <summary>The entry as it now reads on the form, or null if part of it doesn't add up yet.</summary>
        private HostsEdit? Current(out string? namesError, out string? addressError)
        {
            addressError = null;
            var names = ParseNames(out namesError);
            string? address = "0.0.0.0";
            if (!Blocks)
            {
                address = AddressBox.Text.Trim();
                if (address.Length == 0)
                {
                    // An empty address shows no error but still leaves nothing to save.
                    address = null;
                }
                else if (!HostsFile.IsAddress(address))
                {
                    addressError = "Enter one IP address, such as 192.168.1.10 or 2001:db8::1.";
                    address = null;
                }
            }
            if (names == null || names.Count == 0 || address == null) return null;
            // Line breaks in the comment become spaces, since an entry is written on one line.
            string comment = CommentBox.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return new HostsEdit(address, names, comment, EnabledBox.IsChecked == true);
        }

        /// <param name="edit">What the entry would become.</param>
        private bool IsChange(HostsEdit? edit) =>
            _entry == null
            || edit!.Address != _entry.Address
            || edit.Comment != _entry.Comment
            || edit.Enabled != _entry.Enabled
            || !edit.Names.SequenceEqual(_entry.Names, StringComparer.OrdinalIgnoreCase);

        private void Refresh()
        {
            if (_loading) return;
            var edit = Current(out var namesError, out var addressError);
            NamesError.Text = namesError ?? "";
            NamesError.Visibility = namesError != null ? Visibility.Visible : Visibility.Collapsed;
            AddressError.Text = addressError ?? "";
            AddressError.Visibility = addressError != null ? Visibility.Visible : Visibility.Collapsed;
            // Save is on only when the form is valid and differs from the entry. For a new entry
            // any valid form counts, and reordered names count as a change.
            SaveButton.IsEnabled = edit != null && IsChange(edit);

            var warnings = edit == null ? new List<string>() : Warnings(edit);
            WarningText.Text = string.Join("\n\n", warnings);
            WarningBox.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// What about the result deserves saying before it's decided: a name
        /// already answered for elsewhere (often the reason a name that looks
        /// right still isn't impersonated), needing several lines, or a name
        /// Windows Defender treats as a hijack of its own.
        /// </summary>
        private List<string> Warnings(HostsEdit edit)
        {
            var warnings = new List<string>();

            // Clashes with other lines only matter for an entry that is on.
            if (edit.Enabled)
            {
                // A new entry counts as going after every existing line, so any clash with it is
                // reported as coming first.
                int atLine = _entry?.Line ?? int.MaxValue;
                // FindNames leaves out the entry being edited; clashes are grouped by name and
                // only the first three names get a warning.
                foreach (var taken in _file.FindNames(edit.Names, _entry).GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Take(3))
                {
                    var existing = taken.First().Entry;
                    // Whichever line comes first decides the answer for a name.
                    warnings.Add(existing.Line < atLine
                        ? $"{taken.Key} is already on line {existing.LineNumber} ({existing.Effect.ToLowerInvariant()}), which comes first, so this entry won't change where it leads."
                        : $"{taken.Key} is also on line {existing.LineNumber}, further down, which stops counting for it.");
                }
            }

            // Example: 20 names need at least three lines.
            if (edit.Names.Count > 9)
            {
                warnings.Add("Windows reads at most 9 names from one line, so these are saved as several lines.");
            }
            if (edit.Names.Any(n => MicrosoftDomains.Any(d => n.Equals(d, StringComparison.OrdinalIgnoreCase)
                                                              || n.EndsWith("." + d, StringComparison.OrdinalIgnoreCase))))
            {
                warnings.Add("Microsoft Defender may report a hosts file that redirects Microsoft's servers (as “HostsFileHijack”) and offer to undo it.");
            }
            return warnings;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var edit = Current(out var namesError, out var addressError);
            // Checks the form again rather than relying on the button's state.
            if (edit == null || !IsChange(edit)) return;
            Result = edit;
            DialogResult = true;
        }
    }
}
