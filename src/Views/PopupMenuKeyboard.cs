using System.ComponentModel;

using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Evvibex.Host.Views;

public static class PopupMenuKeyboard
{
    /// Popup content isn't reached by Tab/Shift+Tab once it opens programmatically
    /// (there's no user-initiated focus change to register), so we intercept the
    /// arrow keys here and drive focus with the API instead.
    public static void Attach(Popup popup, UIElement opener)
    {
        var root = popup.Child as FrameworkElement;
        if (root is null) return;

        // Root takes focus itself so Keyboard.Focus(root) works as a fallback, without becoming a
        // Tab stop or drawing a focus rectangle.
        root.Focusable = true;
        KeyboardNavigation.SetIsTabStop(root, false);
        root.FocusVisualStyle = null;

        // Keep Tab cycling inside the menu instead of leaving it.
        KeyboardNavigation.SetTabNavigation(root, KeyboardNavigationMode.Cycle);

        // A transparent Popup still hit-tests and captures the mouse, so the
        // opener gets disabled while it's open — otherwise its mouse Enter/Leave
        // residue triggers the opener's own hover highlight.
        DependencyPropertyDescriptor.FromProperty(Popup.IsOpenProperty, typeof(Popup))
            .AddValueChanged(popup, (_, _) => opener.IsHitTestVisible = !popup.IsOpen);

        popup.Opened += (_, _) =>
        {
            // Only hand focus over when opened via keyboard — if it opens under a
            // stationary cursor, its own mouse Enter would immediately push focus
            // back and get the keyboard-highlight styling stuck on.
            var byKeyboard = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
            // Deferred to Input priority so the popup's visual tree exists before focus moves; the
            // open check skips the work if it closed meanwhile.
            root.Dispatcher.BeginInvoke(() =>
            {
                if (!popup.IsOpen) return;
                // Mouse-opened menus, or keyboard-opened ones with nothing focusable, park focus
                // on root so arrow keys still reach this handler.
                if (!byKeyboard || !root.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
                    Keyboard.Focus(root);
            }, DispatcherPriority.Input);
        };
        popup.Closed += (_, _) =>
        {
            // Focus returns to the opener only if it was inside the menu, so a click that moved
            // focus elsewhere isn't overridden.
            if (root.IsKeyboardFocusWithin)
                opener.Focus();
        };

        root.PreviewKeyDown += (_, e) =>
        {
            // Escape closes the menu and hands focus back to the opener.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                popup.IsOpen = false;
                opener.Focus();
                return;
            }

            // Requires exactly Shift; Ctrl+Shift+Tab counts as forward.
            var shiftHeld = Keyboard.Modifiers == ModifierKeys.Shift;
            var isForward  = e.Key == Key.Down  || (e.Key == Key.Tab && !shiftHeld);
            var isBackward = e.Key == Key.Up    || (e.Key == Key.Tab &&  shiftHeld);
            if (!isForward && !isBackward)
                return;

            if (Keyboard.FocusedElement == root)
            {
                // Entering via arrow from the opener lands on root itself — one
                // hop to the real first/last item.
                e.Handled = true;
                // Down or Tab lands on the first item; Up or Shift+Tab on the last.
                root.MoveFocus(new TraversalRequest(isForward ? FocusNavigationDirection.First : FocusNavigationDirection.Last));
                return;
            }

            // Arrow keys step to the neighbouring item; Tab is left to the
            // cycling tab navigation set up above.
            if (e.Key != Key.Tab && Keyboard.FocusedElement is UIElement focused)
            {
                e.Handled = true;
                focused.MoveFocus(new TraversalRequest(isForward ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous));
            }
        };
    }
}
