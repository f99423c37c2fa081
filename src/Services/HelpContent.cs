using System.IO;
using System.Text.Json;

namespace Evvibex.Host.Services;

/// Text that may read differently per platform; this host shows the desktop wording.
public sealed record PlatformText(string Desktop);

public sealed record HelpLink(string Label, string Url);

public sealed record ChecklistItem(string Id, PlatformText Label, PlatformText Hint);

public sealed record WelcomeContent(string Title, PlatformText Intro, string ChecklistTitle, string Dismiss, IReadOnlyList<ChecklistItem> Checklist);

public sealed record HelpItem(string Id, PlatformText Title, IReadOnlyList<PlatformText> Body, HelpLink? Link);

public sealed record HelpSection(string Id, IReadOnlyList<HelpItem> DesktopItems);

public sealed record HelpContentModel(WelcomeContent Welcome, IReadOnlyList<HelpSection> Sections, IReadOnlyList<HelpLink> Links)
{
    /// The section holding the item, and the item; null for an unknown id.
    public (HelpSection Section, HelpItem Item)? FindItem(string id)
    {
        foreach (var section in Sections)
        {
            if (section.DesktopItems.FirstOrDefault(i => i.Id == id) is { } item)
            {
                return (section, item);
            }
        }
        return null;
    }
}

/// The help and welcome text, read once from HelpContent.json beside the executable.
public static class HelpContent
{
    private static readonly Lazy<HelpContentModel> _current = new(() =>
        JsonSerializer.Deserialize<HelpContentModel>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "HelpContent.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!);

    public static HelpContentModel Current => _current.Value;
}
