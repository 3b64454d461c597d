namespace EvraFen.Cli;

/// <summary>
/// Codes de retour de GALROZA CLI.
/// </summary>
public static class ExitCodes
{
    /// <summary>Tout s'est bien passé.</summary>
    public const int Success = 0;

    /// <summary>Au moins un élément a échoué.</summary>
    public const int PartialFailure = 1;

    /// <summary>Arguments de la ligne de commande invalides.</summary>
    public const int InvalidArguments = 2;

    /// <summary>Droits administrateur requis.</summary>
    public const int NotElevated = 3;

    /// <summary>Action refusée ou invalide.</summary>
    public const int Refused = 4;

    /// <summary>Moteur verrouillé.</summary>
    public const int EngineLocked = 5;

    /// <summary>Clé d'accès valide requise.</summary>
    public const int LicenseRequired = 6;

    /// <summary>Audit : points demandant attention.</summary>
    public const int AttentionNeeded = 10;
}
