/*
 * Opens the publisher's signing key: a PEM private key, encrypted with a passphrase or not. It
 * opens only when its public half is the publisher's public key, so any other key, however well
 * formed, is refused as NotThePublisher.
 */
using System.Security.Cryptography;

namespace EvraFen.Core.Licensing;

public static class PublisherKey
{
    /// <summary>Where Keygen looks for the publisher's key on this machine.</summary>
    public static string DefaultPath => Path.Combine(KeygenPaths.Folder, "publisher.pem");

    public static PublisherKeyStatus Open(string path, string? passphrase, out ECDsa? key, string? publicKey = null)
    {
        key = null;
        string text;
        try
        {
            if (!File.Exists(path)) return PublisherKeyStatus.Missing;
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return PublisherKeyStatus.Missing; }

        var encrypted = text.Contains("ENCRYPTED PRIVATE KEY-----", StringComparison.Ordinal);
        if (encrypted && string.IsNullOrEmpty(passphrase)) return PublisherKeyStatus.NeedsPassphrase;
        var expected = publicKey is { Length: > 0 } ? publicKey : LicenseKey.PublisherPublicKey;
        var opened = ECDsa.Create();
        try
        {
            if (encrypted) opened.ImportFromEncryptedPem(text, passphrase);
            else opened.ImportFromPem(text);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            opened.Dispose();
            return encrypted ? PublisherKeyStatus.WrongPassphrase : PublisherKeyStatus.NotThePublisher;
        }
        if (expected.Length == 0 || Convert.ToBase64String(opened.ExportSubjectPublicKeyInfo()) != expected)
        {
            opened.Dispose();
            return PublisherKeyStatus.NotThePublisher;
        }
        key = opened;
        return PublisherKeyStatus.Opened;
    }
}
