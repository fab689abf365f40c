using System.Windows;
using System.Windows.Media;

namespace PacketHound.UI;

/// <summary>
/// Finds what a click landed in. Imported for every file of the program (see the project file), so
/// the main window and the Hosts tab share the one helper.
/// </summary>
public static class VisualTree
{
    /// <summary>From an event's OriginalSource up to the nearest <typeparamref name="T"/>, or null. A run of text isn't in the visual tree, so its parent is its logical one.</summary>
    public static T? FindAncestor<T>(object? source) where T : DependencyObject
    {
        var current = source as DependencyObject;
        while (current is not null and not T)
        {
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }
        return current as T;
    }
}
