using System.IO;

namespace Evvibex.Host.Services;

/// An image pasted into a terminal becomes a PNG file whose path is typed in, since a shell can
/// take a path but not a picture.
public sealed class ImagePasteService
{
    public static string TempDir { get; } = Path.Combine(Path.GetTempPath(), "EvvibexPaste");

    /// Pasted images are only needed while the command that reads them runs, so each start
    /// clears the last run's.
    public static void WipeTempDirOnStartup()
    {
        if (Directory.Exists(TempDir))
        {
            Directory.Delete(TempDir, recursive: true);
        }
    }

    /// Saves the PNG bytes and returns the file's path.
    public string Save(byte[] png)
    {
        Directory.CreateDirectory(TempDir);
        string path = Path.Combine(TempDir, $"paste-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, png);
        return path;
    }
}
