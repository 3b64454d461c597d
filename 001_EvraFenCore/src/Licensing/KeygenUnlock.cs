/*
 * Turns a key file and passphrase into a keygen session, deciding from the text whether it holds
 * the publisher's private key or a reseller credential. Text that does not start with a brace and
 * contains a PEM private-key marker goes to the publisher key opener; anything else is treated as
 * a reseller credential. Each outcome of the opener is mapped onto an UnlockStatus, and session is
 * set only when Publisher or Reseller is returned. An opened reseller credential is copied to a
 * stored location so that later certificate imports can save to it.
 */
namespace EvraFen.Core.Licensing;

public static class KeygenUnlock
{
    public static UnlockStatus Open(
        string path,
        string passphrase,
        KeygenLedger? ledger,
        out KeygenSession? session,
        string? publicKey = null,
        string? keepCredentialAt = null,
        Func<DateTimeOffset>? now = null)
    {
        // Cleared first, so every early return leaves the out value null.
        session = null;
        string text;
        try
        {
            if (!File.Exists(path))
            {
                return UnlockStatus.Missing;
            }

            text = File.ReadAllText(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is reported the same way as an absent one.
            return UnlockStatus.Missing;
        }

        // The brace test keeps JSON credential text from taking the publisher path.
        if (!text.TrimStart().StartsWith('{') && text.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
        {
            switch (PublisherKey.Open(path, passphrase, out var publisher, publicKey))
            {
                case PublisherKeyStatus.Opened:
                    session = KeygenSession.ForPublisher(publisher!, ledger, now);
                    return UnlockStatus.Publisher;
                case PublisherKeyStatus.NeedsPassphrase:
                    return UnlockStatus.NeedsPassphrase;
                case PublisherKeyStatus.WrongPassphrase:
                    return UnlockStatus.WrongPassphrase;
                case PublisherKeyStatus.NotThePublisher:
                    return UnlockStatus.NotGenuine;
                default:
                    return UnlockStatus.Missing;
            }
        }

        // Unlike the publisher path, a reseller credential always needs a passphrase, so an empty
        // one is refused before trying to open it.
        if (string.IsNullOrEmpty(passphrase))
        {
            return UnlockStatus.NeedsPassphrase;
        }

        switch (ResellerCredential.Open(text, passphrase, out var credential, publicKey))
        {
            case CredentialStatus.Opened:
            {
                var storeded = keepCredentialAt ?? KeygenPaths.StoredCredential;
                // Full paths are compared without regard to case, so opening the stored copy
                // itself does not rewrite it.
                if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(storeded), StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(storeded)!);
                    File.WriteAllText(storeded, text);
                }

                // The stored path, not the opened one, becomes the credential file that ImportCode
                // writes back to.
                session = KeygenSession.ForReseller(credential!, ledger, storeded, now, publicKey);
                return UnlockStatus.Reseller;
            }
            case CredentialStatus.WrongPassphrase:
                return UnlockStatus.WrongPassphrase;
            case CredentialStatus.NotGenuine:
                return UnlockStatus.NotGenuine;
            case CredentialStatus.Revoked:
                return UnlockStatus.Revoked;
            default:
                return UnlockStatus.Unreadable;
        }
    }
}
