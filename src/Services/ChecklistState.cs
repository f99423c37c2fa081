namespace Evvibex.Host.Services;

public enum GettingStartedVariant { Welcome, Help }

/// What of the Getting started checklist the app can see done; a record, so an unchanged state
/// compares equal and the view skips its rebuild.
public sealed record ChecklistState(bool SignedIn, bool TabOpen, bool PinSet)
{
    public bool IsDone(string id) => id switch
    {
        "sign-in" => SignedIn,
        "open-terminal" => TabOpen,
        "set-pin" => PinSet,
        _ => false,
    };
}
