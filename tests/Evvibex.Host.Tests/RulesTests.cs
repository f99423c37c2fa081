/*
 * Unit tests that give fixed inputs to the host's small rule classes and check each answer,
 * including the edges: limits, unknown values and what happens on no choice. Only the
 * close-behaviour test touches storage. It uses a SettingsService on a temp profile and reads the
 * stored choice back through a second instance.
 */
using Evvibex.Host.Models;
using Evvibex.Host.Services;

namespace Evvibex.Host.Tests;

public class RulesTests
{
    [Fact]
    public void PinVerifiesOnlyTheSamePin()
    {
        var (hash, salt) = PinService.Hash("1234");
        Assert.True(PinService.Verify("1234", hash, salt));
        Assert.False(PinService.Verify("4321", hash, salt));
        // A new salt each time: the same PIN never stores the same hash twice.
        Assert.NotEqual(hash, PinService.Hash("1234").HashBase64);
    }

    [Fact]
    public void TabNamingFillsTheSmallestFreeNumberOfThatShell()
    {
        // Numbers 1 and 3 are taken by PowerShell tabs, so the smallest free number is 2.
        // "PowerShell build" has no number and blocks nothing. "Command Prompt 2" belongs to
        // another shell and doesn't count here. For Cmd no number is taken, so it gets 1.
        var pwsh = new ShellDefinition("pwsh", "PowerShell", "pwsh.exe");
        EvvibexTab[] tabs =
        [
            new("PowerShell 1", pwsh, null, null),
            new("PowerShell 3", pwsh, null, null),
            new("PowerShell build", pwsh, null, null),
            new("Command Prompt 2", ShellDefinition.Cmd, null, null),
        ];
        Assert.Equal("PowerShell 2", TabNaming.NextDefaultTitle(tabs, pwsh));
        Assert.Equal("Command Prompt 1", TabNaming.NextDefaultTitle(tabs, ShellDefinition.Cmd));
    }

    [Fact]
    public void BroadcastReachesTheOtherMembersOnlyOnceArmed()
    {
        // With only a armed, a has no targets. With a and b armed, a reaches b but never itself.
        // Unarmed c reaches no one. Removing b leaves a alone with no targets again.
        var group = new BroadcastGroup();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        group.Toggle(a);
        Assert.Empty(group.TargetsFor(a));
        group.Toggle(b);
        Assert.Equal([b], group.TargetsFor(a));
        Assert.Empty(group.TargetsFor(c));
        group.Remove(b);
        Assert.Empty(group.TargetsFor(a));
    }

    [Fact]
    public void ZoomStepsStayWithinBounds()
    {
        // One step in takes 13 to 14. Steps stop at Max and Min, reset returns Default from any
        // size, and an unknown direction gives null.
        Assert.Equal(14, TerminalZoom.Apply(13, "in"));
        Assert.Equal(TerminalZoom.Max, TerminalZoom.Apply(TerminalZoom.Max, "in"));
        Assert.Equal(TerminalZoom.Min, TerminalZoom.Apply(TerminalZoom.Min, "out"));
        Assert.Equal(TerminalZoom.Default, TerminalZoom.Apply(20, "reset"));
        Assert.Null(TerminalZoom.Apply(13, "sideways"));
    }

    [Fact]
    public void CloseBehaviorUsesTheStoredChoiceElseAsksAndStoresOnlyWhenRemembered()
    {
        var profile = Support.TempProfile();
        var settings = new SettingsService(profile, new MemorySecretStore());
        // When nothing is stored, the asker is called and its pair decides the result. Both false
        // gives CloseSession and stores nothing. Both true gives HideToTray, and a new
        // SettingsService on the same profile sees it stored.
        Assert.Equal(WindowCloseBehavior.CloseSession, CloseBehaviorRule.Decide(settings, () => (false, false)));
        Assert.Null(settings.Settings.CloseBehavior);

        Assert.Equal(WindowCloseBehavior.HideToTray, CloseBehaviorRule.Decide(settings, () => (true, true)));
        Assert.Equal(WindowCloseBehavior.HideToTray, new SettingsService(profile, new MemorySecretStore()).Settings.CloseBehavior);

        // Once a choice is stored, the asker must not be called at all; it throws if it is.
        settings.Settings.CloseBehavior = WindowCloseBehavior.MinimiseToTaskbar;
        Assert.Equal(WindowCloseBehavior.MinimiseToTaskbar,
            CloseBehaviorRule.Decide(settings, () => throw new InvalidOperationException("asked although a choice is stored")));
    }

    [Fact]
    public void AutoLockIsDueOnlyAfterTheChosenIdleTime()
    {
        // Null minutes means auto-lock is off, however long the idle time. At 5 minutes, 4.9 idle
        // is not enough and exactly 5 is due.
        Assert.False(AutoLock.IsDue(null, TimeSpan.FromDays(1)));
        Assert.False(AutoLock.IsDue(5, TimeSpan.FromMinutes(4.9)));
        Assert.True(AutoLock.IsDue(5, TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public void NotificationOnlyForALongCommandOutOfView()
    {
        var rules = new NotificationRuleEvaluator();
        // A notice needs both conditions: the tab is out of view and the command ran long enough.
        // 30 seconds out of view qualifies, the same in view does not, and 2 seconds out of view
        // is too short.
        Assert.True(rules.ShouldNotify(tabInView: false, TimeSpan.FromSeconds(30)));
        Assert.False(rules.ShouldNotify(tabInView: true, TimeSpan.FromSeconds(30)));
        Assert.False(rules.ShouldNotify(tabInView: false, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void HelpContentHasEachSectionOnceAndFindsItems()
    {
        // Each section id appears exactly once. FindItem gives back the item's section, or null
        // for an unknown id, and every link must be an absolute URL.
        HelpContentModel help = HelpContent.Current;
        foreach (string id in new[] { "basics", "tips", "troubleshooting" })
        {
            Assert.Single(help.Sections, s => s.Id == id);
        }
        Assert.Equal("basics", help.FindItem("how-it-works")?.Section.Id);
        Assert.Null(help.FindItem("no-such-item"));
        Assert.All(help.Links, l => Assert.True(Uri.IsWellFormedUriString(l.Url, UriKind.Absolute)));
        // Every checklist item is one the app can tick.
        var allDone = new ChecklistState(true, true, true);
        // With every flag set, every welcome checklist item must report done. With the middle flag
        // false, "open-terminal" stays undone.
        Assert.All(help.Welcome.Checklist, item => Assert.True(allDone.IsDone(item.Id), item.Id));
        Assert.False(new ChecklistState(true, false, true).IsDone("open-terminal"));
    }
}
