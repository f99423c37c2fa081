/*
 * Builds the Getting started panel in code: a title, an intro, a checklist card with a done
 * counter, action buttons, and a footer that depends on the variant. The constructor and Update
 * both call Render, which rebuilds the whole tree from the shared HelpContent text and the current
 * ChecklistState, then replaces Content. The buttons raise events for the host to handle, except
 * the web button, which opens the address through the shell. The welcome dismiss link and the
 * standalone checkbox both write WelcomeDismissed and save it at once.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Evvibex.Host.Assets;
using Evvibex.Host.Services;

namespace Evvibex.Host.Views;

/// <summary>
/// The Getting started surface: a checklist, actions to open a terminal or the
/// web app. Two variants share the checklist — the welcome variant heads h1 and
/// offers `How Evvibex works` and a dismiss link; the standalone variant is h2 with
/// a checkbox for showing it when there are no tabs.
/// </summary>
public sealed class GettingStartedView : UserControl
{
    /// <summary>The web app address.</summary>
    public const string WebAppUrl = "https://app.example";

    /// <summary>
    /// Fixed at construction; it picks the heading level, whether the How Evvibex works button
    /// appears, and which footer is shown.
    /// </summary>
    private readonly GettingStartedVariant _variant;
    private readonly SettingsService _settings;
    /// <summary>
    /// Replaced by Update and read only by BuildChecklist when Render runs.
    /// </summary>
    private ChecklistState _state;

    /// <summary>Raised on any action that launches a terminal.</summary>
    public event Action? NewTerminalRequested;

    /// <summary>Raised when the user asks how Evvibex works.</summary>
    public event Action? HowItWorksRequested;

    /// <summary>Raised when the user declines the welcome tab.</summary>
    public event Action? Dismissed;

    /// <summary>Creates the surface for one window mode.</summary>
    public GettingStartedView(GettingStartedVariant variant, SettingsService settings, ChecklistState state)
    {
        _variant = variant;
        _settings = settings;
        _state = state;
        // Content must exist before the control is first shown, so the first render happens here
        // rather than on load.
        Render();
    }

    /// <summary>Replaces the checklist — done-state updates live while visible.</summary>
    public void Update(ChecklistState state)
    {
        // Skips a full rebuild when the incoming state compares equal to the current one; what
        // counts as equal depends on ChecklistState's own equality.
        if (state == _state) return;
        _state = state;
        // Render replaces every child, so no element from the previous tree survives an update.
        Render();
    }

    private void Render()
    {
        // Read on each render, so the next render picks up changed help text.
        var welcome = HelpContent.Current.Welcome;
        var panel = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Stretch };

        // Title — h1 in the welcome variant, h2 in the standalone one.
        var title = Text(welcome.Title, _variant == GettingStartedVariant.Welcome ? 22 : 15, "VyColorTextPrimary");
        title.FontWeight = FontWeights.SemiBold;
        // Gives screen readers the same hierarchy the font sizes show: 22 with Level1 for the
        // welcome variant, 15 with Level2 for the standalone one.
        AutomationProperties.SetHeadingLevel(title,
            _variant == GettingStartedVariant.Welcome
                ? AutomationHeadingLevel.Level1
                : AutomationHeadingLevel.Level2);
        panel.Children.Add(title);

        var intro = Text(welcome.Intro.Desktop, 13, "VyColorTextSecondary");
        intro.Margin = new Thickness(0, 6, 0, 16);
        intro.LineHeight = 20;
        panel.Children.Add(intro);

        panel.Children.Add(BuildChecklist(welcome));

        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        var newTerminal = new Button
        {
            Content = "Open a terminal",
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 0, 8, 8),
        };
        // A resource reference rather than a fixed style, so the button restyles if the resource
        // is swapped at runtime.
        newTerminal.SetResourceReference(StyleProperty, "PrimaryButtonStyle");
        newTerminal.Click += (_, _) => NewTerminalRequested?.Invoke();
        actions.Children.Add(newTerminal);

        var web = new Button { Content = "Open Evvibex on the web", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 8) };
        // Any failure to launch the browser is swallowed inside OpenUrl, so this click never
        // throws.
        web.Click += (_, _) => OpenUrl(WebAppUrl);
        actions.Children.Add(web);

        if (_variant == GettingStartedVariant.Welcome)
        {
            // In the standalone window the action hides.
            var howItWorks = new Button { Content = "How Evvibex works", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 8) };
            howItWorks.Click += (_, _) => HowItWorksRequested?.Invoke();
            actions.Children.Add(howItWorks);
        }
        panel.Children.Add(actions);

        // The variant is checked a second time because this footer goes below the action row,
        // while the button above had to join the row before it was added.
        if (_variant == GettingStartedVariant.Welcome)
        {
            var dismiss = new Hyperlink(new Run(welcome.Dismiss));
            dismiss.SetResourceReference(TextElement.ForegroundProperty, "VyColorTextSecondary");
            dismiss.Click += (_, _) =>
            {
                // The flag is persisted before Dismissed is raised, so a handler that reads
                // settings already sees the choice.
                _settings.Settings.WelcomeDismissed = true;
                _settings.SaveSettings();
                Dismissed?.Invoke();
            };
            panel.Children.Add(new TextBlock(dismiss) { FontSize = 12, Margin = new Thickness(0, 6, 0, 0) });
        }
        else
        {
            // Standalone variant: a checkbox controls whether this shows when there are no tabs.
            var optOut = new CheckBox
            {
                Content = "Show this when there are no tabs",
                IsChecked = !_settings.Settings.WelcomeDismissed,
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 12,
            };
            // Checked means show, so it clears the dismissed flag. IsChecked was set in the
            // initializer before these handlers were attached, so the initial value triggers no
            // save.
            optOut.Checked += (_, _) => SetDismissed(false);
            optOut.Unchecked += (_, _) => SetDismissed(true);
            panel.Children.Add(optOut);
        }

        Content = panel;
    }

    private void SetDismissed(bool dismissed)
    {
        _settings.Settings.WelcomeDismissed = dismissed;
        _settings.SaveSettings();
    }

    private Border BuildChecklist(WelcomeContent welcome)
    {
        // Counts only checklist items whose Id the state marks done, so ids unknown to the
        // checklist are ignored. For example, 4 items with 2 done gives "2 of 4 done".
        var done = welcome.Checklist.Count(c => _state.IsDone(c.Id));
        var stack = new StackPanel();
        var head = new Grid { Margin = new Thickness(14, 10, 14, 10) };
        // The star column takes the spare width, which pushes the counter in the auto column to
        // the right edge.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var headTitle = Text(welcome.ChecklistTitle, 12, "VyColorTextPrimary");
        headTitle.FontWeight = FontWeights.SemiBold;
        head.Children.Add(headTitle);
        var counter = Text($"{done} of {welcome.Checklist.Count} done", 12, "VyColorTextSecondary");
        Grid.SetColumn(counter, 1);
        head.Children.Add(counter);
        stack.Children.Add(head);

        foreach (var item in welcome.Checklist)
        {
            var isDone = _state.IsDone(item.Id);
            var row = new Grid { Margin = new Thickness(14, 10, 14, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A done item keeps its label (strikethrough) and gains a checkmark
            // icon in the accent — not the accent alone.
            var mark = new IconControl
            {
                Glyph = isDone ? "circle-check" : "circle",
                Size = 18,
                Margin = new Thickness(0, 1, 12, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // The done state changes both the glyph and the colour, so it does not rest on colour
            // alone.
            mark.SetResourceReference(Control.ForegroundProperty,
                isDone ? "VyColorAccentBase" : "VyColorTextSecondary");
            row.Children.Add(mark);

            var label = new StackPanel();
            var labelText = Text(item.Label.Desktop, 13, isDone ? "VyColorTextSecondary" : "VyColorTextPrimary");
            if (isDone) labelText.TextDecorations = TextDecorations.Strikethrough;
            // Strikethrough is only visual, so the status is added to the accessible name, for
            // example "Label (to do)".
            AutomationProperties.SetName(labelText, item.Label.Desktop + " (" + (isDone ? "done" : "to do") + ")");
            label.Children.Add(labelText);
            var hint = Text(item.Hint.Desktop, 12, "VyColorTextSecondary");
            hint.Margin = new Thickness(0, 2, 0, 0);
            label.Children.Add(hint);
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            // A top-only border draws a divider between each row and whatever is above it, the
            // header included.
            var rowBorder = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = row };
            rowBorder.SetResourceReference(Border.BorderBrushProperty, "VyColorBorderSubtle");
            stack.Children.Add(rowBorder);
        }

        var border = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Child = stack };
        border.SetResourceReference(Border.BackgroundProperty, "VyColorBgSurface");
        border.SetResourceReference(Border.BorderBrushProperty, "VyColorBorderSubtle");
        return border;
    }

    /// <summary>
    /// Wraps the text and binds its brush by resource key; it is internal static so other code can
    /// build text the same way.
    /// </summary>
    internal static TextBlock Text(string text, double size, string brushKey)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    internal static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute is needed to hand a URL to the default browser; without it,
            // Process.Start treats the string as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Opening the browser is best-effort.
        }
    }
}
