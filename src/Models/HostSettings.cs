namespace Evvibex.Host.Models;

public enum ThemeMode { System, Light, Dark }

public enum ContrastMode { Auto, High, Standard }

public enum MotionMode { Standard, Reduced }

public enum CursorStyle { Block, Bar, Underline }

public enum WindowCloseBehavior { MinimiseToTaskbar, CloseSession, HideToTray }

/// The user's preferences, kept as plain JSON in the profile folder.
public sealed class HostSettings
{
    public string? DefaultShellId { get; set; }
    public ThemeMode Theme { get; set; }
    public ContrastMode Contrast { get; set; }
    public MotionMode Motion { get; set; }
    public bool ScreenReaderMode { get; set; }
    /// Null until the user picks one, so the first close asks.
    public WindowCloseBehavior? CloseBehavior { get; set; }
    public int? AutoLockMinutes { get; set; }
    public CursorStyle CursorStyle { get; set; }
    public int BackgroundTint { get; set; }
    public bool ShellIntegrationEnabled { get; set; } = true;
    public bool CommandBlocksUi { get; set; }
    public string? PinHash { get; set; }
    public string? PinSalt { get; set; }
    public bool WelcomeDismissed { get; set; }
}

/// What signing in leaves on this computer; stored only through ISecretStore.
public sealed class HostSecrets
{
    public string? RefreshToken { get; set; }
    public byte[]? DevicePrivateKey { get; set; }
    public string? DevicePublicKeyBase64 { get; set; }
    public string? HostKeyToken { get; set; }
    public string? RecoveryCustodianPublicKeyBase64 { get; set; }
}
