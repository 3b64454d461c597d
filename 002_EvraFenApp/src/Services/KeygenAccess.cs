using System.IO;
using System.Security.Cryptography;
using EvraFen.Core.Licensing;

namespace EvraFen.App.Services;

/// <summary>The window's one unlocked key session, kept here across navigation so it is unlocked once.</summary>
public sealed class KeygenAccess : IDisposable
{
    private readonly string _publisherPath;
    private readonly string _storedCredential;

    public KeygenAccess(KeygenLedger? ledger = null, string? publisherPath = null, string? storedCredential = null, string? publicKey = null)
    {
        // Each null argument falls back to the default location from KeygenPaths or PublisherKey.
        Ledger = ledger ?? new KeygenLedger(KeygenPaths.Ledger);
        _publisherPath = publisherPath ?? PublisherKey.DefaultPath;
        _storedCredential = storedCredential ?? KeygenPaths.StoredCredential;
        PublicKey = publicKey;
    }

    public KeygenLedger Ledger { get; }

    /// <summary>The publisher's notes, kept beside the ledger.</summary>
    public KeygenNotebook Notebook => _notebook ??= KeygenNotebook.Beside(Ledger);

    private KeygenNotebook? _notebook;

    public KeygenSession? Session { get; private set; }

    public KeygenRole? Role => Session?.Role;

    public event Action? Changed;

    /// <summary>The pinned public key this access unlocks against, or <c>null</c> for the built-in one.</summary>
    public string? PublicKey { get; }

    /// <summary>Whether this machine holds a credential already, i.e. whether keygen has been opened here before. Unlocking
    /// defaults to it, so a repeat user is not asked to remember a path.</summary>
    public bool HasStoredCredential => File.Exists(_storedCredential);

    /// <summary>What the Open dialog should start on: the stored credential once one exists, otherwise the publisher key
    /// when it is present.</summary>
    public string? SuggestedPath => HasStoredCredential
        ? _storedCredential
        : File.Exists(_publisherPath) ? _publisherPath : null;

    /// <summary>Takes the publisher role from the machine's key; does nothing more when the session already holds it.</summary>
    public bool TryOpenPublisher()
    {
        // A session that already holds Publisher is kept as it is, and the key file is not
        // reopened.
        if (Session is { Role: KeygenRole.Publisher })
            return true;
        if (PublisherKey.Open(_publisherPath, null, out var signing, PublicKey) != PublisherKeyStatus.Opened)
            return false;
        Set(KeygenSession.ForPublisher(signing, Ledger));
        return true;
    }

    /// <summary>Opens the file and takes whatever role its passphrase opens.</summary>
    public UnlockStatus Unlock(string path, string passphrase)
    {
        var status = KeygenUnlock.Open(path, passphrase, Ledger, out var session, PublicKey, _storedCredential);
        // Any session returned is taken whatever the status, and a null session leaves the current
        // one in place.
        if (session != null)
            Set(session);
        return status;
    }

    public void Close()
    {
        // Closing with no session raises no Changed.
        if (Session == null)
            return;
        Session.Dispose();
        Session = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike Close, disposing neither clears Session nor raises Changed.
    /// </summary>
    public void Dispose() => Session?.Dispose();

    private void Set(KeygenSession session)
    {
        // The replaced session is disposed before the new one is stored, and only then do
        // listeners hear Changed.
        Session?.Dispose();
        Session = session;
        Changed?.Invoke();
    }
}
