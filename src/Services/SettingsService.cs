using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evvibex.Host.Models;

namespace Evvibex.Host.Services;

/// The user's settings (a JSON file in the profile) and this computer's secrets (through the
/// secret store), loaded once and saved whenever a window changes them.
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HostProfile _profile;
    private readonly ISecretStore _secretStore;

    public SettingsService(HostProfile profile, ISecretStore secretStore)
    {
        _profile = profile;
        _secretStore = secretStore;
        Settings = File.Exists(profile.SettingsFile)
            ? JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(profile.SettingsFile), Json) ?? new()
            : new();
        Secrets = secretStore.Load() is { } secrets
            ? JsonSerializer.Deserialize<HostSecrets>(secrets, Json) ?? new()
            : new();
    }

    public HostSettings Settings { get; }
    public HostSecrets Secrets { get; private set; }

    /// A Host Key is what lets this computer connect; without one the app signs in first.
    public bool IsProvisioned => Secrets.HostKeyToken != null;

    /// Raised after a change that open terminals show (cursor, tint, shell integration, blocks).
    public event Action? TerminalOptionsChanged;

    public void SaveSettings()
    {
        Directory.CreateDirectory(_profile.Root);
        File.WriteAllText(_profile.SettingsFile, JsonSerializer.Serialize(Settings, Json));
    }

    public void ResetSecrets() => Secrets = new();

    public void SaveSecrets() => _secretStore.Save(JsonSerializer.Serialize(Secrets, Json));

    public void SetCursorStyle(CursorStyle style) => SaveAndTell(() => Settings.CursorStyle = style);

    public void SetBackgroundTint(int percent) => SaveAndTell(() => Settings.BackgroundTint = percent);

    public void SetShellIntegrationEnabled(bool enabled) => SaveAndTell(() => Settings.ShellIntegrationEnabled = enabled);

    public void SetCommandBlocksUi(bool enabled) => SaveAndTell(() => Settings.CommandBlocksUi = enabled);

    private void SaveAndTell(Action change)
    {
        change();
        SaveSettings();
        TerminalOptionsChanged?.Invoke();
    }
}
