using System.Security.Cryptography;

namespace Evvibex.Host.Services;

/// PKCS#8 private key and SubjectPublicKeyInfo public key of one P-256 key pair.
public sealed record DeviceKeyPair(byte[] PrivateKey, byte[] PublicKey);

public sealed class CryptoService
{
    public DeviceKeyPair GenerateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new DeviceKeyPair(key.ExportPkcs8PrivateKey(), key.ExportSubjectPublicKeyInfo());
    }
}
