using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;

namespace Evvibex.Host.Views;

/// <summary>
/// A ToggleButton whose automation Toggle goes through the regular click
/// path, so assistive tech triggers the same Click handling as the mouse.
/// </summary>
public class ClickToggleButton : ToggleButton
{
    protected override AutomationPeer OnCreateAutomationPeer()
        => new Peer(this);

    sealed class Peer : ToggleButtonAutomationPeer, IToggleProvider
    {
        public Peer(ClickToggleButton owner) : base(owner) { }

        /// <summary>
        /// Toggle is routed through OnClick rather than flipping IsChecked, so Click handlers and
        /// commands fire exactly as for a mouse click.
        /// </summary>
        void IToggleProvider.Toggle()
        {
            // Throwing when disabled keeps automation from invoking a button the user could not
            // press.
            if (!IsEnabled()) throw new ElementNotEnabledException();
            ((ClickToggleButton)Owner).ClickFromAutomation();
        }

        /// <summary>
        /// A null IsChecked reports as Indeterminate rather than Off.
        /// </summary>
        ToggleState IToggleProvider.ToggleState
            => ClickToggles.StateOf(((ClickToggleButton)Owner).IsChecked);
    }

    internal void ClickFromAutomation() => OnClick();
}

/// <summary>See <see cref="ClickToggleButton"/> — the menu-item twin.</summary>
public class ClickToggleMenuItem : System.Windows.Controls.MenuItem
{
    public ClickToggleMenuItem()
    {
        IsCheckable = true; // the checkmark glyph stays
        // Without this, deriving from MenuItem loses the default implicit MenuItem style, since
        // the style key becomes the subclass type.
        SetResourceReference(StyleProperty, typeof(System.Windows.Controls.MenuItem));
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    sealed class Peer : MenuItemAutomationPeer, IToggleProvider
    {
        public Peer(ClickToggleMenuItem owner) : base(owner) { }

        /// <summary>
        /// Same click routing as the button peer: automation toggling runs the menu item's Click
        /// handling.
        /// </summary>
        void IToggleProvider.Toggle()
        {
            if (!IsEnabled()) throw new ElementNotEnabledException();
            ((ClickToggleMenuItem)Owner).ClickFromAutomation();
        }

        ToggleState IToggleProvider.ToggleState
            => ClickToggles.StateOf(((ClickToggleMenuItem)Owner).IsChecked);
    }

    internal void ClickFromAutomation() => OnClick();
}

internal static class ClickToggles
{
    /// <summary>Maps a nullable checked state to the automation toggle state.</summary>
    public static ToggleState StateOf(bool? isChecked) => isChecked switch
    {
        true => ToggleState.On,
        false => ToggleState.Off,
        _ => ToggleState.Indeterminate,
    };
}
