/*
 * Holds the human-readable strings for the command-line output: fixed labels as const fields, and
 * small formatting methods that take counts, license data or engine results and return finished
 * French sentences. Domain wording such as reasons, outcomes, severities and restore-point states
 * is not written here but forwarded to DomainText, sometimes with a CLI-only suffix added. The
 * methods keep no state and need no call order; each builds its string from its arguments,
 * CliHost.AppVersion or the current culture. ExitCodes sits alongside as the fixed table of
 * process exit values.
 */
using System.Globalization;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.Cli;

// Libellés de la sortie humaine. Anglais technique par les noms d'outils (CLAUDE.md §12) ; le reste
// est en français. Les libellés de domaine (noms, raisons, diagnostics) viennent d'EvraFen.Texts,
// comme dans Program.cs pour l'UI (migration multi-langues, Raptor #205) ; ce qui est en dur ici est
// la présentation propre de la CLI.
internal static class Text
{
    /// <summary>
    /// Command and option descriptions are const, so their text is copied into each call site at
    /// compile time; changing one means rebuilding every assembly that reads it, not just this one.
    /// </summary>
    public const string RootDescription = "EVRAFEN — optimiseur Windows non destructif et réversible (SeldeVia).";
    public const string AuditDescription = "Analyse en lecture seule : système, journal, tweaks appliqués, dérives, état du catalogue.";
    public const string ApplyDescription = "Applique un profil ou des tweaks. Utilise --dry-run pour simuler sans rien modifier.";
    public const string RevertDescription = "Annule des tweaks en restaurant les valeurs exactes notées dans le journal.";
    public const string HwDumpDescription = "Exporte la détection matérielle (lecture seule) en JSON, avec la topologie brute du processeur, pour les tests.";
    public const string HwDumpOutOption = "Fichier de sortie (sinon : sortie standard).";
    public const string HwDumpUnavailable = "Détection matérielle indisponible.";
    public const string HwDumpWritten = "Détection exportée :";

    /// <summary>
    /// Option help texts are one line each; where a default is stated in the text (60 s, 100 pings,
    /// 10 boots), the wording must be kept in step with the real default by hand because nothing
    /// here reads it.
    /// </summary>
    public const string JsonOption = "Sortie JSON (schéma versionné), sans texte additionnel.";
    public const string DryRunOption = "Simuler : afficher le plan sans rien modifier.";
    public const string YesOption = "Ne pas demander de confirmation (requis hors terminal interactif).";
    public const string ProfileOption = "Profil intégré (safe, competitive, max) ou fichier de profil JSON (format 1).";
    /// <summary>
    /// The 24-hour restore-point rule appears in several strings (this one, MaxReminder,
    /// RestorePointRequired); editing one without the others leaves the help and the messages
    /// disagreeing.
    /// </summary>
    public const string AcceptAdvancedOption = "Accepter les tweaks Advanced : point de restauration de moins de 24 h obligatoire, procédure de récupération dans docs/TESTING.md.";
    public const string HardwareTestOption = "Mode test matériel sur la machine principale : un seul tweak, listé dans C:\\GALROZA_HWTEST.json (docs/TESTING.md §4).";
    public const string MaxReminder = "Profil Max : il reste non destructif et réversible, mais il exige un point de restauration de moins de 24 h.";
    public const string RestorePointRequired = "Ce lot contient un tweak Advanced : un point de restauration de moins de 24 h est obligatoire.";
    public const string HardwareTestReminder = "Mode test matériel : as-tu une image disque complète et vérifiée, et la procédure de récupération sous la main (docs/TESTING.md §4) ?";
    public const string IdOption = "Identifiant de tweak (répétable).";
    public const string AllOption = "Annuler tous les tweaks appliqués.";
    public const string CategoryOption = "Annuler une catégorie (Power, Gpu, Input, Background, Visual...).";
    public const string OnDriftOption = "Si une valeur a changé depuis l'application : restore (restaurer l'origine), keep (garder la valeur actuelle) ou ask (demander).";
    public const string NothingModified = "Rien n'a été modifié (simulation).";
    public const string NothingToApply = "Rien à appliquer : tout est déjà optimal, appliqué ou non pertinent.";
    public const string NothingToRevert = "Rien à annuler : aucun tweak appliqué ne correspond.";
    /// <summary>
    /// The prompts in this class end with "[o/N]", so this single lowercase letter is the accepting
    /// answer they advertise; anything else reads as the capital N default.
    /// </summary>
    public const string ConfirmYes = "o";
    public const string NeedSelection = "Indique --profile ou au moins un --id.";
    public const string NeedRevertSelection = "Indique --all, --id ou --category.";
    public const string NeedYes = "Confirmation impossible hors terminal interactif : ajoute --yes.";
    public const string Cancelled = "Annulé : rien n'a été modifié.";
    /// <summary>
    /// A list-valued parameter is given by repeating the same name, for example two entries of the
    /// same &lt;id&gt;:&lt;nom&gt;= form, rather than by one comma-separated value.
    /// </summary>
    public const string ParamOption = "Valeur de paramètre : <id>:<nom>=<valeur> (répétable ; une liste se donne en répétant le même nom).";

    // Mesures (GALROZA Bench) — CLAUDE.md §7.2, §11. Tout est en lecture seule ; le seul envoi de trafic
    // est l'ICMP public annoncé avant l'envoi.
    public const string BenchDescription = "GALROZA Bench : mesures en lecture seule (latence DPC/ISR, frametimes, réseau, démarrage, repos), comparaison avant/après.";
    public const string BenchDpcDescription = "Latence DPC/ISR par session ETW noyau privée, au repos (droits administrateur).";
    public const string BenchFramesDescription = "Frametimes d'un jeu par PresentMon (même scène, même durée, mêmes réglages à chaque mesure).";
    public const string BenchNetDescription = "Ping ICMP de la passerelle et des cibles affichées avant l'envoi (seul trafic réseau d'GALROZA).";
    public const string BenchBootDescription = "Durées des derniers démarrages, lues dans le journal Diagnostics-Performance (droits administrateur).";
    public const string BenchIdleDescription = "Instantané au repos : CPU, mémoire, processus, threads, handles, services (à prendre après 5 minutes sans activité).";
    public const string BenchListDescription = "Liste les mesures enregistrées.";
    public const string BenchCompareDescription = "Compare les mesures de référence et les mesures après changement, avec un verdict par métrique.";
    public const string ReportDescription = "Exporte un rapport HTML autonome (machine, tweaks appliqués et sources, mesures avant/après, verdicts).";
    public const string ReportOutOption = "Fichier HTML à écrire.";
    /// <summary>
    /// The bench option defaults quoted in these help texts are only text; they do not set any
    /// value.
    /// </summary>
    public const string BenchSecondsOption = "Durée de la mesure en secondes (60 par défaut).";
    public const string BenchProcessOption = "Exécutable du jeu à mesurer, par exemple game.exe.";
    /// <summary>
    /// The default targets are listed inline in the help, and the text promises that the gateway is
    /// added even when targets are given.
    /// </summary>
    public const string BenchTargetsOption = "Cibles publiques séparées par des virgules (par défaut 1.1.1.1,8.8.8.8,9.9.9.9 ; la passerelle est toujours ajoutée).";
    public const string BenchCountOption = "Nombre de pings par cible (100 par défaut).";
    public const string BenchBootCountOption = "Nombre de démarrages lus (10 par défaut).";
    public const string BenchRunOption = "Fichier de mesure exporté par --out (répétable) ; sinon, les mesures enregistrées.";
    public const string BenchPhaseOption = "baseline (référence, avant changement) ou after (après changement).";
    public const string BenchOutOption = "Exporte aussi la mesure dans ce fichier JSON.";
    public const string BenchUnavailable = "GALROZA Bench indisponible.";
    public const string BenchNeedsAdmin = "Cette mesure demande les droits administrateur : relance depuis un terminal administrateur.";
    public const string BenchCancelled = "Mesure annulée : rien n'a été enregistré.";
    public const string BenchFailed = "Mesure impossible :";
    public const string BenchExported = "Mesure exportée :";
    public const string BenchNotSaved = "Mesure non enregistrée : l'enregistrement demande les droits administrateur (utilise --out pour l'exporter).";
    public const string BenchSaved = "Mesure enregistrée :";
    public const string BenchSaveFailed = "Mesure non enregistrée :";
    /// <summary>
    /// This header states the packet count, size and spacing; at 100 packets 200 ms apart, each
    /// target takes about 20 seconds.
    /// </summary>
    public const string BenchTargetsHeader = "Cibles du ping (ICMP, 100 paquets de 32 octets par cible, un toutes les 200 ms) :";
    public const string BenchIcmpWarning = "Les routeurs peuvent dé-prioriser l'ICMP : le ping de la passerelle est la mesure locale fiable.";
    public const string BenchNoTargets = "Aucune cible valide.";
    public const string BenchConfirmPing = "Envoyer les pings ? [o/N] ";
    public const string BenchNoRuns = "Aucune mesure enregistrée.";
    /// <summary>
    /// The verdict rule is spelled out for the user: at least 3 runs per side, a Welch test at p
    /// &lt; 0.05, and a difference larger than the baseline noise floor must all hold.
    /// </summary>
    public const string BenchVerdictRule = "Verdict : au moins 3 mesures de chaque côté, test de Welch (p < 0,05) et écart supérieur au plancher de bruit de la référence.";
    public const string BenchNeedBothPhases = "Pas de comparaison : il faut des mesures de référence (--phase baseline) et après changement (--phase after).";
    public const string BenchNoGain = "Aucun gain mesurable.";
    public const string BenchUnreadable = "Fichier de mesure illisible, ignoré :";
    public const string BenchTopDrivers = "Pilotes aux DPC les plus longs :";
    public const string ReportWritten = "Rapport écrit :";

    // Detox (Raptor #192) : ce qu'Advanced / Rem0ve / WPD laissent derrière eux.
    public const string DetoxDescription = "Détox : repère les réglages nuisibles laissés par d'autres optimiseurs et, avec --apply, remet les valeurs par défaut documentées (journalisé, réversible).";
    public const string DetoxApplyOption = "Corriger ce qui a été trouvé (droits administrateur, confirmation ou --yes).";
    public const string DetoxHarmlessOption = "Afficher aussi les placebos inoffensifs (sévérité « inutile »).";
    public const string DetoxToFix = "À CORRIGER";

    // Debloat (Raptor #205) : applications préinstallées.
    public const string DebloatDescription = "Debloat : liste les applications préinstallées d'un niveau et, avec --apply, les supprime pour tous les comptes (GALROZA ne les réinstalle pas : l'annulation donne leur page du Microsoft Store).";
    public const string DebloatLevelOption = "Niveau : light (léger, par défaut), recommended ou full. Chaque niveau inclut les précédents.";
    public const string DebloatApplyOption = "Supprimer les applications trouvées (droits administrateur, confirmation ou --yes).";
    public const string DebloatOneDrive = "OneDrive n'est jamais supprimé automatiquement : certains fichiers peuvent n'exister qu'en ligne. Vérifie-les, puis désinstalle-le toi-même (Paramètres > Applications).";

    // Baseline : la référence d'un Windows propre, à lancer dans la VM de test (TESTING.md §3.1).
    public const string BaselineDescription = "Référence d'un Windows propre (à lancer dans la VM de test, TESTING.md §3.1).";
    public const string BaselineCaptureDescription = "Lit l'état exact de chaque cible du catalogue et l'écrit dans un fichier JSON (lecture seule).";
    public const string BaselineOutOption = "Fichier JSON à écrire, par exemple baseline-26100.json.";

    // Session MODULOX (Raptor #197) : réglages de jeu, tâche de l'agent à l'ouverture de session.
    public const string SessionDescription = "MODULOX : réglages, tâche de l'agent à l'ouverture de session, agent en cours, mémoire libre (lecture seule).";
    public const string SessionLogonTask = "Tâche de l'agent (ouverture de session)";
    public const string SessionAgentRunning = "Agent en cours dans cette session";
    public const string SessionGames = "Jeux surveillés";
    public const string SessionPurge = "Purge de la standby list";
    public const string SessionPaused = "Tâches en pause pendant un jeu";
    public const string SessionFreeMemory = "Mémoire libre (listes free et zero)";
    public const string SessionTaskInstalled = "installée";
    public const string SessionTaskAbsent = "absente (apply --id session.agent pour l'installer)";
    public const string SessionHint = "Les réglages se modifient dans l'application (page MODULOX). La tâche de l'agent s'installe et s'annule comme un tweak, journalisée.";

    // Activation hors ligne (Raptor #101, CLAUDE.md §8).
    public const string ActivateDescription = "Active EVRAFEN avec ta clé d'accès (vérifiée hors ligne, rien n'est envoyé).";
    public const string ActivateKeyArgument = "La clé, par exemple GALROZA-XXXXX-XXXXX-…";
    public const string LicenseDescription = "Affiche la clé d'accès activée sur ce compte Windows.";
    public const string LicenseInvalid = "Clé invalide : vérifie qu'elle est complète (tirets et espaces sont ignorés).";
    public const string LicenseMissing = "Aucune clé valide (absente ou expirée) : evrafen-cli activate <clé>. Lire, mesurer et annuler restent possibles sans clé.";
    public const string LicenseRequired = "Clé d'accès valide requise pour appliquer (absente ou expirée) : evrafen-cli activate <clé>. Annuler (revert) reste toujours possible sans clé.";
    /// <summary>
    /// Every license message shows only the first eight characters of Serial through the range
    /// slice, so Serial must be at least eight characters long or the slice throws. ExpiresOn is
    /// printed as is here, while Term prints it one day earlier.
    /// </summary>
    public static string LicenseExpired(EvraFen.Core.Licensing.LicenseInfo info)
        => $"Clé n° {info.Serial[..8]} expirée le {info.ExpiresOn:dd/MM/yyyy}. Annuler (revert) reste possible sans clé.";
    /// <summary>
    /// ActivationClosesOn is treated as an exclusive bound, so one day is subtracted to show the
    /// last allowed day: a bound on day 10 prints day 9. The day count in parentheses is the
    /// interpolated constant 3, not a value read from info.
    /// </summary>
    public static string LicenseActivationClosed(EvraFen.Core.Licensing.LicenseInfo info)
        => $"Clé n° {info.Serial[..8]} : elle devait être activée au plus tard le {info.ActivationClosesOn.AddDays(-1):dd/MM/yyyy} ({3} jours après son émission). Demande une nouvelle clé.";
    /// <summary>
    /// Shown when IssuedOn is later than today, so the message points at the PC clock rather than
    /// at the key.
    /// </summary>
    public static string LicenseNotYetValid(EvraFen.Core.Licensing.LicenseInfo info)
        => $"Clé n° {info.Serial[..8]} datée du {info.IssuedOn:dd/MM/yyyy}, après aujourd'hui : vérifie la date de ce PC.";
    /// <summary>
    /// Built from the two private helpers: Term gives the validity part and Price appends an
    /// optional trailing sentence, which is why Price follows the closing period directly.
    /// </summary>
    public static string LicenseActivated(EvraFen.Core.Licensing.LicenseInfo info)
        => $"Clé activée (n° {info.Serial[..8]}, émise le {info.IssuedOn:dd/MM/yyyy}, {Term(info)}).{Price(info)}";
    public static string LicenseActive(EvraFen.Core.Licensing.LicenseInfo info)
        => $"Clé active : n° {info.Serial[..8]}, émise le {info.IssuedOn:dd/MM/yyyy}, {Term(info)}.{Price(info)}";

    /// <summary>
    /// A lifetime key prints no date. Otherwise ExpiresOn is taken as the first day the key is no
    /// longer valid, so one day is subtracted to print the last valid day followed by "inclus".
    /// </summary>
    private static string Term(EvraFen.Core.Licensing.LicenseInfo info) => info.IsLifetime
        ? "à vie"
        : $"valable jusqu'au {info.ExpiresOn.AddDays(-1):dd/MM/yyyy} inclus";

    /// <summary>
    /// A null PriceCents returns an empty string, so nothing is appended. Otherwise cents are
    /// divided as a decimal: 1999 gives 19.99, printed with the current culture's decimal separator
    /// and always two decimals, so 500 prints as 5.00.
    /// </summary>
    private static string Price(EvraFen.Core.Licensing.LicenseInfo info)
        => info.PriceCents is { } cents ? $" Prix déclaré par ton revendeur : {cents / 100m:0.00} €." : string.Empty;

    /// <summary>
    /// Returns a sentence fragment without a capital letter or final period, meant to be placed
    /// after a label; both numbers are printed as given, with no unit conversion.
    /// </summary>
    public static string SessionPurgeRule(int thresholdMb, int intervalMinutes)
        => $"sous {thresholdMb} Mo de mémoire libre, au plus une fois toutes les {intervalMinutes} min";

    /// <summary>
    /// With a duration, the seconds are rounded up so the estimate never undershoots: 59.2 s prints
    /// as 60 s. A null duration drops both the estimate and the Ctrl+C hint.
    /// </summary>
    public static string BenchRunning(string kind, string phase, TimeSpan? duration)
        => duration is { } d
            ? $"Mesure {kind} ({phase}) en cours, environ {Math.Ceiling(d.TotalSeconds):0} s. Ctrl+C pour annuler."
            : $"Mesure {kind} ({phase}) en cours.";

    /// <summary>
    /// The separator is a middle dot, the same one used in the other summary lines, so results line
    /// up when printed together.
    /// </summary>
    public static string BenchRunCounts(int baseline, int after) => $"{baseline} référence(s) · {after} après";
    /// <summary>
    /// Counts use N0, which adds the current culture's group separators and no decimals. The
    /// discarded clause appears only when discarded is above zero; zero or a negative value prints
    /// nothing extra.
    /// </summary>
    public static string BenchDpcCounts(long dpc, long isr, long discarded)
        => $"  {dpc:N0} DPC · {isr:N0} ISR{(discarded > 0 ? $" · {discarded:N0} événement(s) écarté(s) (durée hors bornes)" : string.Empty)}";
    /// <summary>
    /// A null bottleneck omits the whole clause, including its separator, so the line ends after
    /// the dropped-frame count.
    /// </summary>
    public static string BenchFrameCounts(int frames, int dropped, string? bottleneck)
        => $"  {frames:N0} images · {dropped:N0} non affichée(s){(bottleneck is null ? string.Empty : " · goulot probable : " + bottleneck)}";
    /// <summary>
    /// Both numbers are always printed, zero included; the excluded count refers to the first boot
    /// after an installation.
    /// </summary>
    public static string BenchBootCounts(int boots, int excluded)
        => $"  {boots} démarrage(s) lu(s) · {excluded} écarté(s) (premier démarrage après une installation)";

    /// <summary>
    /// The domain label is upper-cased with the current culture's casing rules, so accented letters
    /// keep their accents in upper case.
    /// </summary>
    public static string Severity(DetoxSeverity? severity)
        => DomainText.Severity(severity).ToUpper(CultureInfo.CurrentCulture);

    public static string DetoxSummary(int checkedCount, int toFix, int clean)
        => $"{checkedCount} contrôle(s) · {toFix} à corriger · {clean} propre(s). Sans --apply, rien n'a été modifié.";

    public static string DetoxConfirm(int count) => $"Corriger {count} réglage(s) ? [o/N] ";

    /// <summary>
    /// The cases name the enum through Core.Model, which keeps them apart from this method of the
    /// same name. A null level, or any value outside the three cases, prints "?".
    /// </summary>
    public static string DebloatLevel(DebloatLevel? level) => level switch
    {
        Core.Model.DebloatLevel.Light => "LÉGER",
        Core.Model.DebloatLevel.Recommended => "RECOMMANDÉ",
        Core.Model.DebloatLevel.Full => "COMPLET",
        _ => "?",
    };

    public static string DebloatSummary(int checkedCount, int toRemove, int absent)
        => $"{checkedCount} application(s) du niveau · {toRemove} à supprimer · {absent} absente(s). Sans --apply, rien n'a été modifié.";

    /// <summary>
    /// unreadable is presented as part of entries ("dont"), so the caller should pass it as a
    /// subset of the total, not as a separate count.
    /// </summary>
    public static string BaselineWritten(string path, int entries, int unreadable)
        => $"{entries} cible(s) lue(s), dont {unreadable} illisible(s) ou non applicable(s) : {path}";

    public static string DebloatConfirm(int count)
        => $"Supprimer {count} application(s) pour tous les comptes ? GALROZA ne pourra pas les réinstaller. [o/N] ";

    /// <summary>
    /// The ids are joined with ", " in the order given; an empty list still yields the sentence,
    /// with nothing between the colon and the period.
    /// </summary>
    public static string NeedAcceptAdvanced(IReadOnlyList<string> ids)
        => "Tweak(s) Advanced dans la sélection : " + string.Join(", ", ids) + ". Ajoute --accept-advanced après avoir lu leur procédure de récupération.";

    /// <summary>
    /// path and problem are inserted inside French quotation marks without escaping or shortening.
    /// </summary>
    public static string ProfileUnreadable(string path, string problem) => $"Profil illisible « {path} » : {problem}";
    public static string ProfileUnknownId(string id) => "Profil : tweak inconnu ignoré : " + id;
    public static string RestorePoint(RestorePointStatus status) => DomainText.RestorePoint(status);
    public static string RestorePointMissing(RestorePointStatus status) => DomainText.RestorePointRequired(status);
    public static string BadParam(string raw) => $"Paramètre mal formé : « {raw} ». Format attendu : <id>:<nom>=<valeur>.";
    public static string ParamForUnselected(string id) => $"Paramètre donné pour {id}, qui n'est pas sélectionné : ajoute --id {id}.";

    /// <summary>
    /// Produces two lines joined with Environment.NewLine, both indented by two spaces. The timeout
    /// is shown in whole seconds with no decimals, so 15.0 s prints "15".
    /// </summary>
    public static string ConfirmDisplay(ConfirmationRequest r)
        => $"  {r.TweakId} · {r.Target} : {r.Before} → {r.After}{Environment.NewLine}  L'affichage est-il correct ? Garder ce réglage ? [o/N] (retour automatique dans {r.Timeout.TotalSeconds:0} s) ";

    /// <summary>
    /// Expression-bodied properties like this one build their value at each access, unlike the
    /// const fields above.
    /// </summary>
    public static string DisplayNotKept => "  Réglage non gardé : l'affichage revient à son état d'origine.";

    /// <summary>
    /// The version comes from CliHost.AppVersion at call time, so the header always matches the
    /// running host.
    /// </summary>
    public static string Header(string mode) => $"EVRAFEN {CliHost.AppVersion} · {mode}";
    /// <summary>
    /// Anything that is not Windows 11 is labeled "10"; the Insider tag is added only when
    /// IsInsider is true.
    /// </summary>
    public static string Os(OsInfo os)
        => $"Windows {(os.IsWindows11 ? "11" : "10")} {os.DisplayVersion} · build {os.BuildLabel} · {os.Edition}{(os.IsInsider ? " · Insider" : string.Empty)}";
    public static string Kind(PertinenceKind kind) => DomainText.Kind(kind);
    public static string Reason(Reason reason) => DomainText.Reason(reason);
    public static string Notice(AuditNotice notice) => DomainText.Notice(notice);
    public static string Level(FindingLevel level) => DomainText.Level(level);
    public static string Finding(AuditFinding finding) => DomainText.Finding(finding);
    public static string CpuClassText(string cpuClass) => DomainText.CpuClassName(cpuClass);
    public static string Integrity(Core.Journaling.JournalIntegrity integrity) => DomainText.Integrity(integrity);
    public static string Activation(Activation activation) => DomainText.Activation(activation);
    public static string Outcome(TweakOutcome outcome) => DomainText.Outcome(outcome);

    /// <summary>
    /// Only the Drifted prediction gets the hint that the --on-drift policy decides the result;
    /// every other value is returned exactly as DomainText gives it.
    /// </summary>
    public static string Prediction(RevertPrediction prediction)
        => prediction == RevertPrediction.Drifted
            ? DomainText.Prediction(prediction) + " (politique --on-drift)"
            : DomainText.Prediction(prediction);

    public static string Drift(DriftKind kind) => DomainText.Drift(kind);
    /// <summary>
    /// The --dry-run advice is appended only when the denial is NotElevated, because simulation
    /// needs no elevation; other denial codes keep the domain text unchanged.
    /// </summary>
    public static string WriteDenied(WriteDecision decision)
        => decision.Denial == WriteDenialCode.NotElevated ? DomainText.WriteDenied(decision) + " Utilise --dry-run." : DomainText.WriteDenied(decision);
    /// <summary>
    /// These three are read from DomainText at each access, not copied, so they follow whatever
    /// DomainText returns at that moment.
    /// </summary>
    public static string Windows10Banner => DomainText.Windows10Banner;
    public static string NotConfirmed => DomainText.NotConfirmed;
    public static string EngineLocked => DomainText.EngineLocked;
    /// <summary>
    /// Short words used inside table cells and status lines rather than as whole sentences.
    /// </summary>
    public const string None = "aucun";
    public const string Off = "désactivée";
    public const string Unreadable = "illisible";
    public const string NotElevated = "Droits administrateur requis : relance depuis un terminal administrateur.";

    public const string Yes = "oui";
    public const string No = "non";
}

// Codes de sortie stables pour les scripts (TESTING.md).
public static class ExitCodes
{
    /// <summary>
    /// The numbers are part of the contract with scripts, so existing values must not be
    /// renumbered; any new code needs a value that is not already taken.
    /// </summary>
    public const int Success = 0;
    public const int PartialFailure = 1;
    public const int InvalidArguments = 2;
    public const int NotElevated = 3;
    public const int Refused = 4;
    public const int EngineLocked = 5;
    public const int LicenseRequired = 6;
    /// <summary>
    /// AttentionNeeded is set apart at 10, away from the error codes 1 to 6, so a script can tell a
    /// run that needs a look from one that failed.
    /// </summary>
    public const int AttentionNeeded = 10;
}
