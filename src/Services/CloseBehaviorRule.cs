using Evvibex.Host.Models;

namespace Evvibex.Host.Services;

/// What closing the main window does: the stored choice, else the user's answer, which is
/// stored when they ask for it to be remembered.
public static class CloseBehaviorRule
{
    public static WindowCloseBehavior Decide(SettingsService settings, Func<(bool Minimize, bool Remember)> ask)
    {
        if (settings.Settings.CloseBehavior is { } stored)
        {
            return stored;
        }
        (bool minimize, bool remember) = ask();
        var choice = minimize ? WindowCloseBehavior.HideToTray : WindowCloseBehavior.CloseSession;
        if (remember)
        {
            settings.Settings.CloseBehavior = choice;
            settings.SaveSettings();
        }
        return choice;
    }
}
