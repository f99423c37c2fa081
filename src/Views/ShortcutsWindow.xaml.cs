/*
 * Builds a shortcut reference window from KeyboardShortcuts.Sections, adding each section as a
 * heading followed by one row per shortcut into a single flat panel. Each row places the action
 * text and any note on the left and a strip of keycaps for its chords on the right. Secondary text
 * and keycap colors are set as dynamic resource references, so they follow later changes to those
 * named resources. The window closes on Escape or the panel chord.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evvibex.Host.Services;
namespace Evvibex.Host.Views;

public partial class ShortcutsWindow : Window
{
    public ShortcutsWindow()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because SectionsPanel is only assigned when the XAML
        // loads.
        AddSections(SectionsPanel);
    }

    public static void AddSections(Panel panel)
    {
        foreach (var section in KeyboardShortcuts.Sections)
        {
            var heading = new TextBlock
            {
                Text = section.Title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 14, 6, 4),
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "VyColorTextSecondary");
            panel.Children.Add(heading);

            // Rows go straight into the same panel after their heading, so the order is heading,
            // its rows, then the next heading.
            foreach (var row in section.Rows)
            {
                panel.Children.Add(BuildRow(row));
            }
        }
    }

    // Two columns: the action (with an optional note) and the key chords.
    private static FrameworkElement BuildRow(ShortcutRow row)
    {
        var grid = new Grid { Margin = new Thickness(6, 4, 6, 4) };
        // The star column takes the width left over after the Auto chord column, so long action
        // text wraps instead of squeezing the keycaps.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var actionStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        actionStack.Children.Add(new TextBlock
        {
            Text = row.Action,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });
        // Only a null note is skipped; an empty string still adds an empty line.
        if (row.Note != null)
        {
            var note = new TextBlock { Text = row.Note, FontSize = 11 };
            note.SetResourceReference(TextBlock.ForegroundProperty, "VyColorTextSecondary");
            actionStack.Children.Add(note);
        }
        grid.Children.Add(actionStack);

        var chords = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
        };
        for (var c = 0; c < row.Chords.Count; c++)
        {
            // For two chords the strip reads "A / B" when Paired is true and "A or B" otherwise;
            // keys within one chord get no separator.
            if (c > 0)
            {
                var separator = new TextBlock
                {
                    Text = row.Paired ? "/" : "or",
                    FontSize = 11,
                    Margin = new Thickness(6, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                separator.SetResourceReference(TextBlock.ForegroundProperty, "VyColorTextSecondary");
                chords.Children.Add(separator);
            }
            foreach (var key in row.Chords[c])
            {
                chords.Children.Add(KeyCap(key));
            }
        }
        // The action stack stays in the default column 0.
        Grid.SetColumn(chords, 1);
        grid.Children.Add(chords);
        return grid;
    }

    // A single keycap.
    private static Border KeyCap(string key)
    {
        var cap = new Border
        {
            BorderThickness = new Thickness(1, 1, 1, 2),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 3, 0),
            MinWidth = 22,
            Child = new TextBlock
            {
                Text = key,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        cap.SetResourceReference(Border.BackgroundProperty, "VyColorBgSurfaceHover");
        cap.SetResourceReference(Border.BorderBrushProperty, "VyColorBorderSubtle");
        return cap;
    }

    // Overlays toggle: the same chord that opened the panel closes it.
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so this sees the key before any focused child can handle it.
        if (e.Key == Key.Escape
            || KeyboardShortcuts.IsPanelChord(e.Key, Keyboard.Modifiers))
        {
            // Marking it handled stops the same keystroke from reaching other handlers as the
            // window closes.
            e.Handled = true;
            Close();
        }
    }
}
