using System.IO;
using System.Security.Cryptography;

namespace Evvibex.Host.Services;

/// Holds the secrets file's contents; what is on disk is never plain text.
public interface ISecretStore
{
    string? Load();
    void Save(string contents);
}

/// The secrets file, encrypted with DPAPI for the current Windows user only.
public sealed class DpapiSecretStore(string path) : ISecretStore
{
    public string? Load()
    {
        if (!File.Exists(path))
        {
            return null;
        }
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(plain);
    }

    public void Save(string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] plain = System.Text.Encoding.UTF8.GetBytes(contents);
        File.WriteAllBytes(path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
    }
}
