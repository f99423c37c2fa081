namespace Evvibex.Host.Services;

/// Decides whether a finished command is worth a notice: only one you aren't looking at, and
/// only one that ran long enough for you to have turned away.
public sealed class NotificationRuleEvaluator
{
    public static readonly TimeSpan MinimumRunTime = TimeSpan.FromSeconds(10);

    public bool ShouldNotify(bool tabInView, TimeSpan ranFor) => !tabInView && ranFor >= MinimumRunTime;
}
