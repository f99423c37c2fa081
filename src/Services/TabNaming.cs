using Evvibex.Host.Models;

namespace Evvibex.Host.Services;

/// Default tab titles - fills the smallest unused " N" number within a given shell's own tabs
/// instead of restarting at 1, so "Powershell 1/2/3" plus a closed "2" reopens as
/// "Powershell 2" rather than colliding with a remaining tab. A tab that's already been given a
/// custom title just isn't picked up here - the pattern stops matching once the title no
/// longer starts with "<shell> " followed by a number, so the regular numbering isn't disturbed.
public static class TabNaming
{
    public static string NextDefaultTitle(IEnumerable<EvvibexTab> existingTabs, ShellDefinition shell)
    {
        string prefix = shell.DisplayName;
        var used = existingTabs
            .Select(t => t.Title)
            .Where(t => t.StartsWith(prefix + " ", StringComparison.Ordinal))
            .Select(t => t[(prefix.Length + 1)..])
            .Where(suffix => int.TryParse(suffix, out _))
            .Select(int.Parse)
            .ToHashSet();

        int n = 1;
        while (used.Contains(n))
        {
            n++;
        }

        return $"{prefix} {n}";
    }
}
