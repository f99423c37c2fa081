using System.IO;

namespace Evvibex.Host.Services;

/// Where this host keeps its files. One per user on the desktop; tests hand in another folder.
public sealed class HostProfile(string root)
{
    public static HostProfile Desktop { get; } =
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvibex"));

    public string Root { get; } = root;
    public string LogDir => Path.Combine(Root, "logs");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string SecretsFile => Path.Combine(Root, "secrets.bin");
}
