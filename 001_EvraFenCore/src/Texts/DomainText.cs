using EvraFen.Core.Abstractions;
using EvraFen.Core.Cleaning;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;

namespace EvraFen.Texts;

/// <summary>
/// The engine's user-facing words, shared by the command line and the application: categories,
/// tiers, reasons, audit findings and notices, outcomes, predictions, drift, the cleaner and the
/// game-session agent. A value with no wording of its own prints its code name.
/// </summary>
public static class DomainText
{
    public static string Windows10Banner =>
        "Windows 10 n'est plus pris en charge depuis le 14 octobre 2025 : pense à passer à Windows 11.";
    public static string NotConfirmed => "Changement non confirmé : il a été annulé automatiquement.";
    public static string EngineLocked => "Une autre opération EVRAFEN est en cours. Réessaie quand elle sera terminée.";

    public static string Category(TweakCategory category) => category switch
    {
        TweakCategory.Power => "alimentation",
        TweakCategory.Gpu => "carte graphique",
        TweakCategory.Display => "affichage",
        TweakCategory.Input => "entrées",
        TweakCategory.Network => "réseau",
        TweakCategory.Background => "arrière-plan",
        TweakCategory.Priority => "priorités",
        TweakCategory.Memory => "mémoire",
        TweakCategory.Visual => "effets visuels",
        TweakCategory.Debloat => "applications préinstallées",
        TweakCategory.Detox => "détox",
        TweakCategory.Session => "session de jeu",
        _ => category.ToString(),
    };

    public static string Tier(Tier tier) => tier switch
    {
        Core.Model.Tier.Safe => "sûr",
        Core.Model.Tier.Moderate => "modéré",
        Core.Model.Tier.Advanced => "avancé",
        _ => tier.ToString(),
    };

    public static string Evidence(Evidence evidence) => evidence switch
    {
        Core.Model.Evidence.Measured => "mesuré",
        Core.Model.Evidence.Documented => "documenté",
        Core.Model.Evidence.Community => "communauté",
        _ => evidence.ToString(),
    };

    /// <summary>The badge of a tweak whose effect is not confirmed; empty when it is.</summary>
    public static string Status(VerificationStatus status) => status switch
    {
        VerificationStatus.Confirmed => string.Empty,
        VerificationStatus.ToVerify => "à vérifier",
        VerificationStatus.Uncertain => "incertain",
        _ => status.ToString(),
    };

    public static string Severity(DetoxSeverity? severity) => severity switch
    {
        DetoxSeverity.Security => "sécurité",
        DetoxSeverity.Harmful => "nuisible",
        DetoxSeverity.Contextual => "selon l'usage",
        DetoxSeverity.Useless => "inutile",
        null => string.Empty,
        _ => severity.ToString()!,
    };

    public static string Activation(Activation activation) => activation switch
    {
        Core.Model.Activation.Immediate => "immédiat",
        Core.Model.Activation.AdapterRestart => "redémarrage de la carte réseau",
        Core.Model.Activation.ExplorerRestart => "redémarrage de l'Explorateur",
        Core.Model.Activation.Logoff => "nouvelle ouverture de session",
        Core.Model.Activation.Reboot => "redémarrage du PC",
        _ => activation.ToString(),
    };

    /// <summary>The badge of a tweak that does not act at once; empty when it does.</summary>
    public static string ActivationBadge(Activation activation) =>
        activation == Core.Model.Activation.Immediate ? string.Empty : "après " + Activation(activation);

    public static string Kind(PertinenceKind kind) => kind switch
    {
        PertinenceKind.Pertinent => "recommandé",
        PertinenceKind.AlreadyOptimal => "déjà optimal",
        PertinenceKind.AlreadyApplied => "déjà appliqué",
        PertinenceKind.NotPertinent => "non pertinent",
        PertinenceKind.Blocked => "bloqué",
        PertinenceKind.NeedsParameter => "paramètre requis",
        PertinenceKind.Guided => "manuel (guidé)",
        _ => kind.ToString(),
    };

    /// <summary>The reason in words; the engine's arguments fill in the names and values.</summary>
    public static string Reason(Reason? reason)
    {
        if (reason is null) return string.Empty;
        string A(int i) => i < reason.Args.Count ? reason.Args[i] : string.Empty;
        return reason.Code switch
        {
            ReasonCode.BuildTooLow => $"Windows trop ancien (build {A(0)} minimum).",
            ReasonCode.BuildTooHigh => $"Windows trop récent (build {A(0)} maximum).",
            ReasonCode.OsMismatch => $"Version de Windows non concernée ({A(0)}).",
            ReasonCode.FormFactorMismatch => $"Type de machine non concerné ({A(0)}).",
            ReasonCode.CpuClassMismatch => $"Processeur non concerné ({CpuClassName(A(0))}).",
            ReasonCode.GpuVendorMismatch => $"Carte graphique non concernée ({A(0)}).",
            ReasonCode.NoWifi => "Aucune carte Wi-Fi.",
            ReasonCode.NoEthernet => "Aucune carte Ethernet.",
            ReasonCode.NotEnoughRam => "Pas assez de mémoire vive.",
            ReasonCode.DomainJoinedMismatch => "Non concerné sur un PC joint à un domaine.",
            ReasonCode.ThirdPartyAntivirusMismatch => "Dépend de la présence d'un antivirus tiers.",
            ReasonCode.XboxGamesMismatch => "Dépend de l'usage des jeux Xbox.",
            ReasonCode.ModernStandbyMismatch => "Dépend de la veille moderne.",
            ReasonCode.InsiderMismatch => "Non concerné sur une version Insider.",
            ReasonCode.GpuCapabilityMissing => "La carte graphique ne le prend pas en charge.",
            ReasonCode.NicKeywordMissing => $"La carte réseau n'expose pas « {A(0)} ».",
            ReasonCode.RequiresTweak => $"Nécessite le tweak {A(0)}.",
            ReasonCode.ConflictsWith => $"Incompatible avec le tweak {A(0)}.",
            ReasonCode.ExclusiveGroupTaken => $"Un autre choix du groupe {A(0)} est déjà pris.",
            ReasonCode.DetectionUnavailable => "Détection indisponible.",
            ReasonCode.AllTargetsAbsent => "Aucune des cibles n'existe sur ce PC.",
            ReasonCode.TargetMissing => $"Cible absente : {A(0)}.",
            ReasonCode.GuardrailDenied => $"Refusé par le garde-fou {A(0)} : {A(1)}",
            ReasonCode.UserContextMismatch => "Concerne un autre utilisateur que celui de la session.",
            ReasonCode.NoInteractiveUser => "Aucun utilisateur connecté.",
            ReasonCode.ReadFailed => "Lecture de l'état actuel impossible.",
            ReasonCode.ReadRequiresAdministrator => "Lecture réservée à l'administrateur.",
            ReasonCode.AlreadyApplied => "Déjà appliqué.",
            ReasonCode.AlreadyOptimal => "Déjà dans la configuration optimale.",
            ReasonCode.ParameterRequired => $"Paramètre requis : {A(0)}.",
            ReasonCode.ParameterInvalid => $"Valeur invalide pour {A(0)} : « {A(1)} ».",
            ReasonCode.GuidedStep => "À faire soi-même, étape guidée.",
            ReasonCode.BcdUnavailable => "Configuration de démarrage (BCD) illisible.",
            ReasonCode.BitLockerUnknown => "État de BitLocker inconnu.",
            ReasonCode.BitLockerNoRecovery => "BitLocker actif sans clé de récupération sauvegardée.",
            ReasonCode.MsiUnsupported => "Le périphérique ne prend pas en charge les interruptions MSI.",
            ReasonCode.SystemDiskController => "Contrôleur du disque système : non modifié.",
            ReasonCode.AgentExecutableMissing => "Programme de l'agent introuvable.",
            ReasonCode.AgentExecutableUnsafe => $"Emplacement de l'agent non sûr : {A(0)}.",
            ReasonCode.RequiresUnmet => "Une condition préalable n'est pas remplie.",
            ReasonCode.PlatformUnsupported => "Non pris en charge sur ce système.",
            _ => reason.ToString(),
        };
    }

    public static string Level(FindingLevel level) => level switch
    {
        FindingLevel.Ok => "OK",
        FindingLevel.Info => "info",
        FindingLevel.Warning => "attention",
        FindingLevel.NotMeasured => "non mesuré",
        _ => level.ToString(),
    };

    /// <summary>The finding in words, followed by its detail when it carries one.</summary>
    public static string Finding(AuditFinding finding)
    {
        var text = finding.Code switch
        {
            FindingCode.WindowsVersionSupported => "Version de Windows prise en charge.",
            FindingCode.Windows10EndOfSupport => "Windows 10 n'est plus pris en charge.",
            FindingCode.InsiderBuild => "Version Insider de Windows.",
            FindingCode.RebootPending => "Un redémarrage est en attente.",
            FindingCode.NoRebootPending => "Aucun redémarrage en attente.",
            FindingCode.DisplayAtMaxRefresh => "Écran à sa fréquence maximale.",
            FindingCode.DisplayBelowMaxRefresh => "Écran en dessous de sa fréquence maximale.",
            FindingCode.DisplaysOnDedicatedGpu => "Écrans branchés sur la carte graphique dédiée.",
            FindingCode.DisplayOnIntegratedGpu => "Un écran est branché sur la carte mère (graphique intégré).",
            FindingCode.CpuClass => "Type de processeur.",
            FindingCode.X3dConfigurationOk => "Configuration X3D correcte.",
            FindingCode.X3dPlanNotBalanced => "X3D : le mode d'alimentation n'est pas « Équilibré ».",
            FindingCode.X3dGameModeOff => "X3D : le mode Jeu est désactivé.",
            FindingCode.X3dServiceMissing => "X3D : le service du pilote de puces est absent.",
            FindingCode.X3dBiosCppcGuided => "X3D : vérifier le réglage CPPC dans le BIOS.",
            FindingCode.GpuPcieWidthOk => "Lien PCIe de la carte graphique à pleine largeur.",
            FindingCode.GpuPcieWidthReduced => "Lien PCIe de la carte graphique réduit.",
            FindingCode.HagsActive => "Planification GPU à accélération matérielle active.",
            FindingCode.HagsAvailableNotEnabled => "Planification GPU à accélération matérielle disponible mais désactivée.",
            FindingCode.HagsRequestedButUnsupported => "Planification GPU demandée mais non prise en charge.",
            FindingCode.HagsUnsupported => "Planification GPU à accélération matérielle non prise en charge.",
            FindingCode.RamSpeed => "Vitesse de la mémoire vive.",
            FindingCode.RamProbablyJedec => "Mémoire probablement à sa vitesse de base (XMP/EXPO inactif).",
            FindingCode.RamSingleModule => "Une seule barrette de mémoire (simple canal).",
            FindingCode.RamMultipleModules => "Plusieurs barrettes de mémoire.",
            FindingCode.GpuDriverRecent => "Pilote graphique récent.",
            FindingCode.GpuDriverOld => "Pilote graphique ancien.",
            FindingCode.StorageFreeOk => "Espace libre suffisant sur le disque système.",
            FindingCode.StorageLowFree => "Peu d'espace libre sur le disque système.",
            FindingCode.SystemDiskHdd => "Windows est installé sur un disque dur mécanique.",
            FindingCode.GameLibraryOnHdd => "Une bibliothèque de jeux est sur un disque dur mécanique.",
            FindingCode.TrimEnabled => "TRIM actif.",
            FindingCode.TrimDisabled => "TRIM désactivé.",
            FindingCode.VbsHvciRunning => "Intégrité de la mémoire (VBS/HVCI) active.",
            FindingCode.VbsHvciOff => "Intégrité de la mémoire (VBS/HVCI) inactive.",
            FindingCode.SecureBootOn => "Démarrage sécurisé actif.",
            FindingCode.SecureBootOff => "Démarrage sécurisé inactif.",
            FindingCode.BitLockerOn => "BitLocker actif.",
            FindingCode.BitLockerOff => "BitLocker inactif.",
            FindingCode.BitLockerUnknown => "État de BitLocker inconnu.",
            FindingCode.RestorePointsNeedAdmin => "La lecture des points de restauration demande les droits administrateur.",
            FindingCode.RestorePointRecent => "Point de restauration récent.",
            FindingCode.RestorePointOld => "Le dernier point de restauration est ancien.",
            FindingCode.RestorePointNone => "Aucun point de restauration.",
            FindingCode.PowerPlanThirdParty => "Mode d'alimentation tiers.",
            FindingCode.PowerPlanBalancedOnDesktop => "Mode d'alimentation « Équilibré » sur un PC fixe.",
            FindingCode.PowerPlanOk => "Mode d'alimentation adapté.",
            FindingCode.AntiCheatDetected => "Anti-triche détecté.",
            FindingCode.NoAntiCheat => "Aucun anti-triche détecté.",
            FindingCode.OverlaysRunning => "Des surcouches (overlays) tournent en arrière-plan.",
            FindingCode.NoOverlays => "Aucune surcouche (overlay) en arrière-plan.",
            FindingCode.StartupItems => "Programmes lancés au démarrage.",
            FindingCode.ThermalNotMeasured => "Températures non mesurées.",
            FindingCode.DetectionIssue => "Problème de détection.",
            _ => finding.Code.ToString(),
        };
        return string.IsNullOrEmpty(finding.Detail) ? text : text + " " + finding.Detail;
    }

    /// <summary>The notice in words, followed by its detail when it carries one.</summary>
    public static string Notice(AuditNotice notice)
    {
        var text = notice.Code switch
        {
            AuditNoticeCode.Windows10EndOfSupport => Windows10Banner,
            AuditNoticeCode.InsiderBuild => "Version Insider : les réglages peuvent changer d'une build à l'autre.",
            AuditNoticeCode.NotElevated => "Sans droits administrateur, certaines lectures sont incomplètes.",
            AuditNoticeCode.JournalUnsafe => "Le journal n'est pas dans un dossier sûr.",
            AuditNoticeCode.JournalCorrupted => "Le journal est corrompu : il ne peut pas servir.",
            AuditNoticeCode.JournalTornTail => "La fin du journal est incomplète (interruption) : le début reste valable.",
            AuditNoticeCode.IncompleteTransactions => "Des opérations interrompues attendent une récupération.",
            AuditNoticeCode.DriftDetected => "Des réglages ont été modifiés depuis leur application.",
            _ => notice.Code.ToString(),
        };
        return string.IsNullOrEmpty(notice.Detail) ? text : text + " " + notice.Detail;
    }

    public static string Integrity(JournalIntegrity integrity) => integrity switch
    {
        JournalIntegrity.Ok => "intact",
        JournalIntegrity.TornTail => "fin incomplète",
        JournalIntegrity.Corrupted => "corrompu",
        _ => integrity.ToString(),
    };

    public static string Outcome(TweakOutcome outcome) => outcome switch
    {
        TweakOutcome.Committed => "appliqué",
        TweakOutcome.AlreadyOptimal => "déjà optimal",
        TweakOutcome.RolledBack => "échec, remis en état",
        TweakOutcome.RollbackFailed => "échec, remise en état impossible",
        TweakOutcome.Reverted => "annulé",
        TweakOutcome.RevertFailed => "annulation impossible",
        _ => outcome.ToString(),
    };

    public static string Prediction(RevertPrediction prediction) => prediction switch
    {
        RevertPrediction.WillRestore => "sera restauré",
        RevertPrediction.AlreadyOriginal => "déjà à la valeur d'origine",
        RevertPrediction.Drift => "modifié depuis",
        RevertPrediction.TargetGone => "cible disparue",
        RevertPrediction.Guided => "à faire soi-même",
        RevertPrediction.Unreadable => "illisible",
        _ => prediction.ToString(),
    };

    public static string Drift(DriftKind kind) => kind switch
    {
        DriftKind.Outdated => "remis à l'origine hors d'EVRAFEN",
        DriftKind.Altered => "modifié par autre chose",
        DriftKind.TargetGone => "cible disparue",
        DriftKind.Unverifiable => "illisible, impossible à vérifier",
        _ => kind.ToString(),
    };

    public static string WriteDenied(WriteDecision decision)
    {
        var text = decision.Denial switch
        {
            WriteDenialCode.NoConsent => "Écriture refusée : consentement absent.",
            WriteDenialCode.NotATestVirtualMachine => "Écriture refusée : cette version ne modifie qu'une machine virtuelle de test.",
            WriteDenialCode.TestMarkerMissing => "Écriture refusée : marqueur de test absent.",
            WriteDenialCode.HardwareTestRefused or WriteDenialCode.HardwareTestFileMissing
                or WriteDenialCode.HardwareTestFileUnsafe or WriteDenialCode.HardwareTestFileInvalid
                or WriteDenialCode.HardwareTestNotListed or WriteDenialCode.HardwareTestSingleTweak =>
                "Écriture refusée : test matériel non autorisé (" + decision.Denial + ").",
            WriteDenialCode.WriteFault => "Écriture impossible.",
            null or WriteDenialCode.Allowed => "Écriture autorisée.",
            _ => "Écriture refusée (" + decision.Denial + ").",
        };
        return string.IsNullOrEmpty(decision.Detail) ? text : text + " " + decision.Detail;
    }

    public static string RestorePoint(RestorePointStatus status) => status.Outcome switch
    {
        RestorePointOutcome.Requested when status.Recent => "Point de restauration créé.",
        RestorePointOutcome.Requested => "Point de restauration demandé, mais aucun point de moins de 24 h n'est visible.",
        RestorePointOutcome.Disabled => "Point de restauration non créé : la protection du système est désactivée.",
        RestorePointOutcome.Failed => "Point de restauration non créé : échec." + Detail(status.Detail),
        RestorePointOutcome.Unavailable => "Point de restauration non créé : service indisponible.",
        _ => status.Outcome.ToString(),
    };

    /// <summary>The refusal when a restore point is required and none could be had.</summary>
    public static string RestorePointRequired(RestorePointStatus status) =>
        "Un point de restauration est requis avant d'appliquer. " + RestorePoint(status);

    public static string CpuClassName(string cpuClass) =>
        Enum.TryParse<CpuClass>(cpuClass, out var value) ? value switch
        {
            CpuClass.AmdX3dAsymmetric => "AMD X3D à deux CCD",
            CpuClass.AmdX3dSymmetric => "AMD X3D (CCD identiques)",
            CpuClass.AmdX3dSingleCcd => "AMD X3D à un CCD",
            CpuClass.AmdStandard => "AMD",
            CpuClass.IntelHybrid => "Intel hybride (cœurs P et E)",
            CpuClass.IntelStandard => "Intel",
            _ => "autre",
        } : cpuClass;

    public static string CleanOperation(CleanOperationId id) => id switch
    {
        CleanOperationId.UserTemp => "Fichiers temporaires de l'utilisateur",
        CleanOperationId.WindowsTemp => "Fichiers temporaires de Windows",
        CleanOperationId.Thumbnails => "Miniatures",
        CleanOperationId.DnsCache => "Cache DNS",
        CleanOperationId.RecycleBin => "Corbeille",
        CleanOperationId.WindowsUpdate => "Téléchargements de Windows Update",
        CleanOperationId.ErrorReports => "Rapports d'erreurs",
        CleanOperationId.CrashDumps => "Vidages sur incident",
        CleanOperationId.DirectXShaders => "Cache des shaders DirectX",
        CleanOperationId.NvidiaShaders => "Cache des shaders NVIDIA",
        CleanOperationId.AmdShaders => "Cache des shaders AMD",
        CleanOperationId.ComponentStore => "Magasin des composants Windows",
        CleanOperationId.Chrome or CleanOperationId.Edge or CleanOperationId.Brave or CleanOperationId.Firefox
            or CleanOperationId.Steam or CleanOperationId.Discord or CleanOperationId.Epic => "Cache " + id,
        _ => id.ToString(),
    };

    public static string CleanerMode(CleanerMode mode) => mode switch
    {
        Core.Cleaning.CleanerMode.Quick => "rapide",
        Core.Cleaning.CleanerMode.Full => "complet",
        Core.Cleaning.CleanerMode.Gaming => "jeu",
        Core.Cleaning.CleanerMode.Deep => "approfondi",
        _ => mode.ToString(),
    };

    public static string CleanStatus(CleanStatus status) => status switch
    {
        Core.Cleaning.CleanStatus.Ok => "nettoyé",
        Core.Cleaning.CleanStatus.Absent => "rien à nettoyer",
        Core.Cleaning.CleanStatus.Busy => "en cours d'utilisation",
        Core.Cleaning.CleanStatus.Skipped => "ignoré",
        Core.Cleaning.CleanStatus.Failed => "échec",
        _ => status.ToString(),
    };

    public static string SessionIssue(SessionSettingsIssue issue)
    {
        var text = issue.Code switch
        {
            SessionSettingsProblem.Unreadable => "Réglages de session illisibles.",
            SessionSettingsProblem.FormatUnknown => "Format des réglages de session inconnu.",
            SessionSettingsProblem.GameInvalid => "Jeu invalide.",
            SessionSettingsProblem.GameProtected => "Programme protégé, il ne peut pas être un jeu.",
            SessionSettingsProblem.TooManyGames => "Trop de jeux.",
            SessionSettingsProblem.ThresholdOutOfRange => "Seuil hors limites.",
            SessionSettingsProblem.IntervalOutOfRange => "Intervalle hors limites.",
            SessionSettingsProblem.TweakNotPausable => "Ce tweak ne peut pas être suspendu.",
            SessionSettingsProblem.FolderUnsafe => "Dossier non sûr.",
            _ => issue.Code.ToString(),
        };
        return string.IsNullOrEmpty(issue.Value) ? text : text + " (" + issue.Value + ")";
    }

    public static string AgentStatus(AgentStatus status) => status switch
    {
        Core.Engine.AgentStatus.Stopped => "arrêté",
        Core.Engine.AgentStatus.Idle => "en veille",
        Core.Engine.AgentStatus.InSession => "en session de jeu",
        Core.Engine.AgentStatus.Unavailable => "indisponible",
        _ => status.ToString(),
    };

    public static string AgentEvent(AgentEvent e)
    {
        string A(int i) => i < e.Args.Count ? e.Args[i] : string.Empty;
        return e.Code switch
        {
            AgentEventCode.Watching => $"Surveillance de {A(0)} jeu(x).",
            AgentEventCode.WatchUnavailable => $"Surveillance impossible ({A(0)}).",
            AgentEventCode.Recovered => "Session précédente rétablie.",
            AgentEventCode.RecoveryFailed => "Rétablissement de la session précédente impossible.",
            AgentEventCode.SessionStarted => $"Session démarrée : {A(0)}.",
            AgentEventCode.SessionEnded => $"Session terminée : {A(0)}.",
            AgentEventCode.TasksPaused => $"Tweaks suspendus : {A(0)}.",
            AgentEventCode.PauseFailed => $"Suspension impossible ({A(0)}).",
            AgentEventCode.TasksRestored => "Tweaks rétablis.",
            AgentEventCode.RestoreFailed => "Rétablissement des tweaks impossible.",
            AgentEventCode.StandbyPurged => $"Mémoire en attente libérée ({A(0)} Mo libres).",
            AgentEventCode.PurgeFailed => $"Libération de la mémoire impossible ({A(0)}).",
            AgentEventCode.Halted => $"Étape de session interrompue ({A(0)}).",
            _ => e.Code.ToString(),
        };
    }

    private static string Detail(string? detail) => string.IsNullOrEmpty(detail) ? string.Empty : " " + detail;
}
