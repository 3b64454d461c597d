namespace EvraFen.Core.Licensing;

/// <summary>
/// Everything that was produced to make one key, retained for
/// traceability: the entropy, the signed payload, its digest, the two
/// signature components and the key's length in characters.
/// </summary>
public sealed record ForgeTrace(
    string Entropy,
    string Payload,
    string Digest,
    string SignatureR,
    string SignatureS,
    int Characters);

/// <summary>A produced key together with how it was made.</summary>
public sealed record ForgedKey(string Text, LicenseInfo Info, ForgeTrace Trace);
