namespace EvraFen.Core.Licensing;

/// <summary>
/// A license certificate's role.
/// </summary>
public enum CertificateKind
{
    Access,
    Renewal,
    /// <summary>
    /// Reset certificates can expire: CodeImport.ResetExpired rejects them.
    /// </summary>
    Reset,
}

/// <summary>Who signed a license.</summary>
public enum LicenseIssuer
{
    Publisher,
    Reseller,
}

/// <summary>A seat's state, as the user reads it.</summary>
public enum LicenseState
{
    /// <summary>Missing or unreadable — an honest answer, not an error.</summary>
    Missing,
    Valid,
    Expired,
    /// <summary>
    /// Separate from Expired: this state concerns activation.
    /// </summary>
    ActivationClosed,
    /// <summary>The license's own signed purchase date is in the future.</summary>
    NotYetValid,
    /// <summary>The test key was already activated on this machine: it activates once per machine.</summary>
    TrialUsed,
}

/// <summary>What a key opens: everything, or the test key's part of it.</summary>
public enum LicenseEdition
{
    Full,
    Test,
}

/// <summary>How the activation service answered an online key.</summary>
public enum OnlineActivationStatus
{
    Accepted,
    /// <summary>Not an online key, or the server's answer did not verify.</summary>
    Invalid,
    Unknown,
    Revoked,
    MachineLimit,
    WindowClosed,
    RateLimited,
    /// <summary>The server answered with an error of its own.</summary>
    Unavailable,
    /// <summary>The server could not be reached.</summary>
    NetworkUnavailable,
}

/// <summary>What a Keygen note is about.</summary>
public enum NoteKind
{
    Info,
    Error,
}

/// <summary>Why the keygen refuses to create a key.</summary>
public enum KeygenRefusal
{
    /// <summary>
    /// None is the success value, so a default refusal means generation may go ahead.
    /// </summary>
    None,
    TermNotAllowed,
    CountOutOfRange,
    QuotaReached,
    NoCertificate,
    ClientMissing,
    PaymentMissing,
    PriceTooLow,
}

/// <summary>Who is generating.</summary>
public enum KeygenRole
{
    Publisher,
    Reseller,
}

public enum UnlockStatus
{
    Publisher,
    Reseller,
    Missing,
    Unreadable,
    /// <summary>
    /// Distinct from WrongPassphrase: nothing was tried yet, so the UI should prompt rather than
    /// report an error.
    /// </summary>
    NeedsPassphrase,
    WrongPassphrase,
    NotGenuine,
    Revoked,
}

public enum CredentialStatus
{
    Opened,
    Missing,
    Unreadable,
    WrongPassphrase,
    NotGenuine,
    Revoked,
}

public enum PublisherKeyStatus
{
    Opened,
    Missing,
    NeedsPassphrase,
    WrongPassphrase,
    NotThePublisher,
}

public enum CodeImport
{
    Added,
    NotGenuine,
    OtherReseller,
    ResetExpired,
    AlreadyKnown,
    /// <summary>
    /// The code was valid but could not be stored, so importing again may work.
    /// </summary>
    NotSaved,
}

/// <summary>Whether a sale has been paid.</summary>
public enum SaleStatus
{
    /// <summary>The key was issued but no payment is recorded.</summary>
    Pending,
    Paid,
}

public enum ReportProblem
{
    None,
    Unreadable,
    NotGenuine,
    /// <summary>
    /// NotGenuine and BadSignature are kept apart, so the report can say why it was rejected.
    /// </summary>
    BadSignature,
}

/// <summary>A problem found in the report, as the person printing it reads it.</summary>
public enum AnomalyCode
{
    KeyInvalid,
    KeyOtherReseller,
    KeyOtherMonth,
    DuplicateSerial,
    /// <summary>
    /// Points to a gap in the serial sequence, unlike a duplicate serial.
    /// </summary>
    MissingNumber,
}
