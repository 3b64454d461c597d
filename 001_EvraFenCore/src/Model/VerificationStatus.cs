namespace EvraFen.Core.Model;

/// <summary>Tweak verification status codes.</summary>
public enum VerificationStatus
{
    /// <summary>
    /// How well a tweak's effect has been checked: confirmed, pending, or uncertain.
    /// </summary>
    Confirmed,
    ToVerify,
    Uncertain,
}
