/*
 * Holds the French text the command-line tool prints. Fixed wording such as help descriptions,
 * option texts, prompts and messages is kept in constants. Methods build the messages that need
 * counts, durations, dates, prices or license details. Many methods only forward to DomainText
 * from the shared texts library, so the CLI and the application use the same labels. A few of
 * those forwarders add a hint that only makes sense on the command line. The class keeps no state:
 * every member is a const, a static method or an expression-bodied property, so callers can use
 * any member in any order.
 */
namespace EvraFen.Cli;

using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Texts;

/// <summary>Français des commandes, des aides et des rapports. Les libellés des règles d'audit
/// vivent dans la bibliothèque <c>EvraFen.Texts</c>, partagée avec l'application.</summary>
internal static partial class Text
{
    /// <summary>
    /// These constants are compile-time values and Text is internal, so every use inside this
    /// assembly picks up the new wording on the next build. The same rules are repeated across
    /// several of them: the 24 h restore-point window, the docs/TESTING.md sections and the [o/N]
    /// prompt convention. Nothing here enforces those rules, so edit all the related strings
    /// together.
    /// </summary>
    public const string RootDescription = "EVRAFEN — optimiseur Windows non destructif et réversible (SeldeVia).";
    public const string AuditDescription = "Analyse en lecture seule : système, journal, tweaks appliqués, réglages modifiés depuis, état du catalogue.";
    public const string ApplyDescription = "Applique un profil ou des tweaks. Utilise --dry-run pour simuler sans rien modifier.";
    public const string RevertDescription = "Annule des tweaks en restaurant les valeurs exactes notées dans le journal.";
    public const string HwDumpDescription = "Exporte la détection matérielle (lecture seule) en JSON, avec la topologie brute du processeur, pour les tests.";
    public const string HwDumpOutOption = "Fichier de sortie (sinon : sortie standard).";
    public const string HwDumpUnavailable = "Détection matérielle indisponible.";
    public const string HwDumpWritten = "Détection exportée :";
    public const string JsonOption = "Sortie JSON (schéma versionné), sans texte additionnel.";
    public const string DryRunOption = "Simuler : afficher le plan sans rien modifier.";
    public const string YesOption = "Ne pas demander de confirmation (requis hors terminal interactif).";
    public const string ProfileOption = "Profil intégré (safe, competitive, max) ou fichier de profil JSON (format 1).";
    /// <summary>
    /// The "less than 24 h" restore-point rule stated here also appears in MaxReminder and
    /// RestorePointRequired. The strings only describe the rule, so keep all three in step.
    /// </summary>
    public const string AcceptAdvancedOption = "Accepter les tweaks Advanced : point de restauration de moins de 24 h obligatoire, procédure de récupération dans docs/TESTING.md.";
    public const string HardwareTestOption = "Mode test matériel sur la machine principale : un seul tweak, listé dans C:\\GALROZA_HWTEST.json (docs/TESTING.md §4).";
    public const string MaxReminder = "Profil Max : il reste non destructif et réversible, mais il exige un point de restauration de moins de 24 h.";
    public const string RestorePointRequired = "Ce lot contient un tweak Advanced : un point de restauration de moins de 24 h est obligatoire.";
    public const string HardwareTestReminder = "Mode test matériel : as-tu une image disque complète et vérifiée, et la procédure de récupération sous la main (docs/TESTING.md §4) ?";
    public const string IdOption = "Identifiant de tweak (répétable).";
    public const string AllOption = "Annuler tous les tweaks appliqués.";
    public const string CategoryOption = "Annuler une catégorie (Power, Gpu, Input, Background, Visual...).";
    /// <summary>
    /// The three words restore, keep and ask are written literally here. They must match the values
    /// the --on-drift option accepts, and Prediction refers readers back to this option by name.
    /// </summary>
    public const string OnDriftOption = "Si une valeur a changé depuis l'application : restore (restaurer l'origine), keep (garder la valeur actuelle) ou ask (demander).";

    public const string NothingModified = "Rien n'a été modifié (simulation).";
    public const string NothingToApply = "Rien à appliquer : tout est déjà optimal, appliqué ou non pertinent.";
    public const string NothingToRevert = "Rien à annuler : aucun tweak appliqué ne correspond.";
    /// <summary>
    /// This is the single letter that the [o/N] prompts advertise as the yes answer. The capital N
    /// marks "no" as the default. BenchConfirmPing, DetoxConfirm, DebloatConfirm and ConfirmDisplay
    /// all print that convention, so changing this letter means changing those prompts too.
    /// </summary>
    public const string ConfirmYes = "o";
    public const string NeedSelection = "Indique --profile ou au moins un --id.";
    public const string NeedRevertSelection = "Indique --all, --id ou --category.";
    public const string NeedYes = "Confirmation impossible hors terminal interactif : ajoute --yes.";
    public const string Cancelled = "Annulé : rien n'a été modifié.";
    /// <summary>
    /// The &lt;id&gt;:&lt;nom&gt;=&lt;valeur&gt; syntax is repeated word for word in BadParam. The
    /// two texts must describe the same format.
    /// </summary>
    public const string ParamOption = "Valeur de paramètre : <id>:<nom>=<valeur> (répétable ; une liste se donne en répétant le même nom).";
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
    public const string BenchSecondsOption = "Durée de la mesure en secondes (60 par défaut).";
    public const string BenchProcessOption = "Exécutable du jeu à mesurer, par exemple game.exe.";
    /// <summary>
    /// The default targets and the 100-ping and 60-second defaults in the nearby option texts are
    /// plain text. Nothing here reads them from the code that applies the defaults.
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
    /// The packet count, packet size and 200 ms interval are written into the header as literals.
    /// They do not come from the --count value.
    /// </summary>
    public const string BenchTargetsHeader = "Cibles du ping (ICMP, 100 paquets de 32 octets par cible, un toutes les 200 ms) :";
    public const string BenchIcmpWarning = "Les routeurs peuvent dé-prioriser l'ICMP : le ping de la passerelle est la mesure locale fiable.";
    public const string BenchNoTargets = "Aucune cible valide.";
    public const string BenchConfirmPing = "Envoyer les pings ? [o/N] ";
    public const string BenchNoRuns = "Aucune mesure enregistrée.";
    /// <summary>
    /// This is the comparison rule as shown to the user: at least three runs per phase, a Welch
    /// test below 0.05, and a difference above the baseline noise floor.
    /// </summary>
    public const string BenchVerdictRule = "Verdict : au moins 3 mesures de chaque côté, test de Welch (p < 0,05) et écart supérieur au plancher de bruit de la référence.";
    public const string BenchNeedBothPhases = "Pas de comparaison : il faut des mesures de référence (--phase baseline) et après changement (--phase after).";
    public const string BenchNoGain = "Aucun gain mesurable.";
    public const string BenchUnreadable = "Fichier de mesure illisible, ignoré :";
    public const string BenchTopDrivers = "Pilotes aux DPC les plus longs :";

    /// <summary>
    /// When a duration is given, its total seconds are rounded up with Math.Ceiling and printed
    /// with no decimals. For example, 59.2 s is shown as "environ 60 s". A null duration produces
    /// the shorter message without a time estimate or the Ctrl+C hint.
    /// </summary>
    public static string BenchRunning(string kind, string phase, TimeSpan? duration) =>
        duration is { } d
            ? $"Mesure {kind} ({phase}) en cours, environ {Math.Ceiling(d.TotalSeconds):0} s. Ctrl+C pour annuler."
            : $"Mesure {kind} ({phase}) en cours.";

    public static string BenchRunCounts(int baseline, int after) => $"{baseline} référence(s) · {after} après";
    /// <summary>
    /// The N0 format groups thousands using the current culture and shows no decimals. The note
    /// about discarded events is added only when discarded is greater than zero, so zero or a
    /// negative count leaves the line as "DPC · ISR" only.
    /// </summary>
    public static string BenchDpcCounts(long dpc, long isr, long discarded) =>
        $"  {dpc:N0} DPC · {isr:N0} ISR" + (discarded > 0 ? $" · {discarded:N0} événement(s) écarté(s) (durée hors bornes)" : string.Empty);
    /// <summary>
    /// The bottleneck note is left out only for null. An empty string still adds the "goulot
    /// probable :" label with nothing after it.
    /// </summary>
    public static string BenchFrameCounts(int frames, int dropped, string? bottleneck) =>
        $"  {frames:N0} images · {dropped:N0} non affichée(s)" + (bottleneck is null ? string.Empty : " · goulot probable : " + bottleneck);
    public static string BenchBootCounts(int boots, int excluded) =>
        $"  {boots} démarrage(s) lu(s) · {excluded} écarté(s) (premier démarrage après une installation)";

    public const string ReportWritten = "Rapport écrit :";

    public const string DetoxDescription =
        "Détox : repère les réglages nuisibles laissés par d'autres optimiseurs et, avec --apply, remet les valeurs par défaut documentées (journalisé, réversible).";

    public const string DetoxApplyOption = "Corriger ce qui a été trouvé (droits administrateur, confirmation ou --yes).";

    public const string DetoxHarmlessOption = "Afficher aussi les placebos inoffensifs (sévérité « inutile »).";

    public const string DetoxToFix = "À CORRIGER";

    /// <summary>Sévérité d'un réglage, entre crochets dans les rapports.</summary>
    public static string Severity(DetoxSeverity? severity) =>
        DomainText.Severity(severity).ToUpper(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The three counts are printed exactly as given. Nothing checks that toFix plus clean equals
    /// checkedCount.
    /// </summary>
    public static string DetoxSummary(int checkedCount, int toFix, int clean) =>
        $"{checkedCount} contrôle(s) · {toFix} à corriger · {clean} propre(s). Sans --apply, rien n'a été modifié.";

    public static string DetoxConfirm(int count) => $"Corriger {count} réglage(s) ? [o/N] ";

    public const string DebloatDescription =
        "Debloat : liste les applications préinstallées d'un niveau et, avec --apply, les supprime pour tous les comptes (GALROZA ne les réinstalle pas : l'annulation donne leur page du Microsoft Store).";

    public const string DebloatLevelOption = "Niveau : light (léger, par défaut), recommended ou full. Chaque niveau inclut les précédents.";

    public const string DebloatApplyOption = "Supprimer les applications trouvées (droits administrateur, confirmation ou --yes).";

    public const string DebloatOneDrive = "OneDrive n'est jamais supprimé automatiquement : certains fichiers peuvent n'exister qu'en ligne. Vérifie-les, puis désinstalle-le toi-même (Paramètres > Applications).";

    /// <summary>
    /// The enum members are written as Core.Model.DebloatLevel because, inside Text, the simple
    /// name DebloatLevel refers to this method. A null level, or any value that is not one of the
    /// three listed, produces "?".
    /// </summary>
    public static string DebloatLevel(DebloatLevel? level) => level switch
    {
        Core.Model.DebloatLevel.Light => "LÉGER",
        Core.Model.DebloatLevel.Recommended => "RECOMMANDÉ",
        Core.Model.DebloatLevel.Full => "COMPLET",
        _ => "?",
    };

    public static string DebloatSummary(int checkedCount, int toRemove, int absent) =>
        $"{checkedCount} application(s) du niveau · {toRemove} à supprimer · {absent} absente(s). Sans --apply, rien n'a été modifié.";

    public const string BaselineDescription = "Référence d'un Windows propre (à lancer dans la VM de test, TESTING.md §3.1).";
    public const string BaselineCaptureDescription = "Lit l'état exact de chaque cible du catalogue et l'écrit dans un fichier JSON (lecture seule).";
    public const string BaselineOutOption = "Fichier JSON à écrire, par exemple baseline-26100.json.";
    /// <summary>
    /// unreadable is shown as a part of entries ("dont"). The caller is expected to count
    /// unreadable targets within the total, not in addition to it.
    /// </summary>
    public static string BaselineWritten(string path, int entries, int unreadable) =>
        $"{entries} cible(s) lue(s), dont {unreadable} illisible(s) ou non applicable(s) : {path}";

    public const string SessionDescription =
        "MODULOX : réglages, tâche de l'agent à l'ouverture de session, agent en cours, mémoire libre (lecture seule).";
    public const string SessionLogonTask = "Tâche de l'agent (ouverture de session)";
    public const string SessionAgentRunning = "Agent en cours dans cette session";
    public const string SessionGames = "Jeux surveillés";
    public const string SessionPurge = "Purge de la standby list";

    /// <summary>
    /// Both numbers are inserted as given, in megabytes and minutes. No conversion or range check
    /// happens here.
    /// </summary>
    public static string SessionPurgeRule(int thresholdMb, int intervalMinutes) =>
        $"sous {thresholdMb} Mo de mémoire libre, au plus une fois toutes les {intervalMinutes} min";

    public const string SessionPaused = "Tâches en pause pendant un jeu";
    public const string SessionFreeMemory = "Mémoire libre (listes free et zero)";
    public const string SessionTaskInstalled = "installée";
    /// <summary>
    /// The text names the session.agent tweak id literally. It must match the id that apply accepts
    /// for the agent task.
    /// </summary>
    public const string SessionTaskAbsent = "absente (apply --id session.agent pour l'installer)";
    public const string SessionHint = "Les réglages se modifient dans l'application (page MODULOX). La tâche de l'agent s'installe et s'annule comme un tweak, journalisée.";

    public const string ActivateDescription = "Active EVRAFEN avec ta clé d'accès GALROZA- (vérifiée sur ce PC, sans connexion). Les clés ARXO- s'activent dans l'application.";
    public const string ActivateKeyArgument = "La clé, par exemple GALROZA-XXXXX-XXXXX-… (les clés ARXO- s'activent dans l'application)";
    public const string LicenseDescription = "Affiche la clé d'accès activée sur ce compte Windows.";
    public const string LicenseOnlineKey = "Cette clé ARXO- s'active dans l'application EVRAFEN (fenêtre d'activation, version 1.4 ou plus récente) : elle a besoin d'Internet une seule fois, puis fonctionne hors ligne. La CLI n'active que les clés GALROZA-.";
    public const string LicenseInvalid = "Clé invalide : vérifie qu'elle est complète (tirets et espaces sont ignorés).";
    public const string LicenseMissing = "Aucune clé valide (absente ou expirée) : evrafen-cli activate <clé>. Lire, mesurer et annuler restent possibles sans clé.";
    public const string LicenseRequired = "Clé d'accès valide requise pour appliquer (absente ou expirée) : evrafen-cli activate <clé>. Annuler (revert) reste toujours possible sans clé.";
    public const string LicenseTrialUsed = "La 50TESTKEY a déjà été utilisée sur ce PC : elle ne s'active qu'une fois par PC. Pour continuer, il faut une clé EVRAFEN (licences.example).";

    /// <summary>
    /// The first branch applies only to the trial edition when ExpiresAt has a value. It shows that
    /// instant converted to local time, including hours and minutes. Every other case, including a
    /// null info, goes to the second branch. There, info! only silences the compiler, so reading
    /// Serial on a null info throws. Serial[..8] requires at least eight characters, otherwise the
    /// range throws.
    /// </summary>
    public static string LicenseExpired(Core.Licensing.LicenseInfo? info) =>
        info is { Edition: Core.Licensing.LicenseEdition.Test, ExpiresAt: { } trialEnd }
            ? $"Tes 48 h de 50TESTKEY ont pris fin le {trialEnd.ToLocalTime():dd/MM/yyyy HH:mm}. Annuler (revert) reste possible sans clé."
            : $"Clé n° {info!.Serial[..8]} expirée le {info.ExpiresOn:dd/MM/yyyy}. Annuler (revert) reste possible sans clé.";

    /// <summary>
    /// ActivationClosesOn is treated as the first day on which activation is refused. The message
    /// therefore subtracts one day to show the last allowed day: a closing day D is printed as D−1.
    /// The same eight-character Serial requirement applies.
    /// </summary>
    public static string LicenseActivationClosed(Core.Licensing.LicenseInfo info) =>
        $"Clé n° {info.Serial[..8]} : elle devait être activée au plus tard le {info.ActivationClosesOn.AddDays(-1):dd/MM/yyyy} (3 jours après son émission). Demande une nouvelle clé.";

    /// <summary>
    /// Debloat, Detox, Cleaner and Tools each have their own refusal message. Any other feature
    /// value, including ones added to the enum later, falls to the default text, which describes
    /// profile and tweak-level limits.
    /// </summary>
    public static string EditionLocked(Core.Licensing.EditionFeature feature) => feature switch
    {
        Core.Licensing.EditionFeature.Debloat => "Ta 50TESTKEY n'ouvre pas le Debloat : il faut une clé EVRAFEN complète (licences.example). Rien n'a été modifié.",
        Core.Licensing.EditionFeature.Detox => "Ta 50TESTKEY n'ouvre pas la Détox : il faut une clé EVRAFEN complète (licences.example). Rien n'a été modifié.",
        Core.Licensing.EditionFeature.Cleaner => "Ta 50TESTKEY n'ouvre pas GALROZA Cleaner : il faut une clé EVRAFEN complète (licences.example). Rien n'a été modifié.",
        Core.Licensing.EditionFeature.Tools => "Ta 50TESTKEY n'ouvre pas les Outils : il faut une clé EVRAFEN complète (licences.example). Rien n'a été modifié.",
        _ => "Ta 50TESTKEY ouvre le profil SAFE et les réglages Safe : les profils COMPÉTITIF, MAX et les réglages Modérés ou Avancés demandent une clé EVRAFEN complète (licences.example). Rien n'a été modifié.",
    };

    /// <summary>
    /// Serial must have at least eight characters. IssuedOn is printed in day/month/year form only,
    /// so the message does not show how far in the future it is.
    /// </summary>
    public static string LicenseNotYetValid(Core.Licensing.LicenseInfo info) =>
        $"Clé n° {info.Serial[..8]} datée du {info.IssuedOn:dd/MM/yyyy}, après aujourd'hui : vérifie la date de ce PC.";

    /// <summary>
    /// LicenseActivated and LicenseActive print the same details in different wording. Both get the
    /// term text from Term and add the optional price sentence from Price straight after the
    /// closing punctuation.
    /// </summary>
    public static string LicenseActivated(Core.Licensing.LicenseInfo info) =>
        $"Clé activée (n° {info.Serial[..8]}, émise le {info.IssuedOn:dd/MM/yyyy}, {Term(info)}).{Price(info)}";

    public static string LicenseActive(Core.Licensing.LicenseInfo info) =>
        $"Clé active : n° {info.Serial[..8]}, émise le {info.IssuedOn:dd/MM/yyyy}, {Term(info)}.{Price(info)}";

    /// <summary>
    /// The trial case uses ExpiresAt converted to local time and shows the hour. Otherwise
    /// IsLifetime is checked before ExpiresOn, so a lifetime license never shows an end date. A
    /// dated license shows ExpiresOn minus one day followed by "inclus": ExpiresOn is the first
    /// invalid day, which is why LicenseExpired prints it without subtracting.
    /// </summary>
    private static string Term(Core.Licensing.LicenseInfo info) =>
        info is { Edition: Core.Licensing.LicenseEdition.Test, ExpiresAt: { } trialEnd }
            ? $"50TESTKEY : la moitié d'EVRAFEN jusqu'au {trialEnd.ToLocalTime():dd/MM/yyyy HH:mm}"
            : info.IsLifetime ? "à vie" : $"valable jusqu'au {info.ExpiresOn.AddDays(-1):dd/MM/yyyy} inclus";

    /// <summary>
    /// Integer cents are divided by the decimal 100m, so no floating-point rounding is involved.
    /// The "0.00" format uses the current culture's decimal separator; for example, 1999 cents
    /// gives 19.99 in that culture's notation. The text starts with a space so it can follow a
    /// period directly. A null price adds nothing.
    /// </summary>
    private static string Price(Core.Licensing.LicenseInfo info) =>
        info.PriceCents is { } cents ? $" Prix déclaré par ton revendeur : {cents / 100m:0.00} €." : string.Empty;

    /// <summary>
    /// These are short words for field values in the reports, such as yes, no, none, off and
    /// unreadable.
    /// </summary>
    public const string Yes = "oui";
    public const string No = "non";
    public const string None = "aucun";
    public const string Off = "désactivée";
    public const string Unreadable = "illisible";

    public const string NotElevated = "Droits administrateur requis : relance depuis un terminal administrateur.";
    public static string DebloatConfirm(int count) => $"Supprimer {count} application(s) pour tous les comptes ? GALROZA ne pourra pas les réinstaller. [o/N] ";
    /// <summary>
    /// The ids are joined with ", " in the order received. An empty list still prints the sentence,
    /// just with no ids.
    /// </summary>
    public static string NeedAcceptAdvanced(IReadOnlyList<string> ids) => "Tweak(s) Advanced dans la sélection : " + string.Join(", ", ids) + ". Ajoute --accept-advanced après avoir lu leur procédure de récupération.";
    public static string ProfileUnreadable(string path, string problem) => "Profil illisible « " + path + " » : " + problem;
    public static string ProfileUnknownId(string id) => "Profil : tweak inconnu ignoré : " + id;
    /// <summary>
    /// Both restore-point methods only forward to DomainText, one for the status line and one for
    /// the "required" refusal. The CLI adds nothing to either.
    /// </summary>
    public static string RestorePoint(RestorePointStatus status) => DomainText.RestorePoint(status);
    public static string RestorePointMissing(RestorePointStatus status) => DomainText.RestorePointRequired(status);
    public static string BadParam(string raw) => "Paramètre mal formé : « " + raw + " ». Format attendu : <id>:<nom>=<valeur>.";
    /// <summary>
    /// The id appears twice: once in the explanation and once in the suggested --id flag. The user
    /// can copy the flag as written.
    /// </summary>
    public static string ParamForUnselected(string id) => $"Paramètre donné pour {id}, qui n'est pas sélectionné : ajoute --id {id}.";
    /// <summary>
    /// The message spans two lines joined with Environment.NewLine. The timeout is printed with the
    /// "0" format, which rounds to the nearest whole second. BenchRunning, by contrast, always
    /// rounds up.
    /// </summary>
    public static string ConfirmDisplay(ConfirmationRequest r) => $"  {r.TweakId} · {r.Target} : {r.Before} → {r.After}{Environment.NewLine}  L'affichage est-il correct ? Garder ce réglage ? [o/N] (retour automatique dans {r.Timeout.TotalSeconds:0} s) ";
    /// <summary>
    /// This is an expression-bodied property, not a constant. It still always returns the same
    /// fixed text.
    /// </summary>
    public static string DisplayNotKept => "  Réglage non gardé : l'affichage revient à son état d'origine.";

    /// <summary>
    /// The version comes from CliHost.AppVersion each time the header is built, so the header
    /// always follows that value.
    /// </summary>
    public static string Header(string mode) => "EVRAFEN " + CliHost.AppVersion + " · " + mode;

    /// <summary>
    /// Only two OS labels are possible: 11 when IsWindows11 is true, and 10 in every other case.
    /// The Insider suffix is added only when IsInsider is set.
    /// </summary>
    public static string Os(OsInfo os) =>
        $"Windows {(os.IsWindows11 ? "11" : "10")} {os.DisplayVersion} · build {os.BuildLabel} · {os.Edition}" + (os.IsInsider ? " · Insider" : string.Empty);

    /// <summary>
    /// The methods from here down to Outcome forward unchanged to DomainText, so the CLI shows
    /// exactly the same wording as the application.
    /// </summary>
    public static string Kind(PertinenceKind kind) => DomainText.Kind(kind);
    public static string Reason(Reason reason) => DomainText.Reason(reason);
    public static string Notice(AuditNotice notice) => DomainText.Notice(notice);
    public static string Level(FindingLevel level) => DomainText.Level(level);
    public static string Finding(AuditFinding finding) => DomainText.Finding(finding);
    public static string CpuClassText(string cpuClass) => DomainText.CpuClassName(cpuClass);
    public static string Integrity(JournalIntegrity integrity) => DomainText.Integrity(integrity);
    public static string Activation(Core.Model.Activation activation) => DomainText.Activation(activation);
    public static string Outcome(TweakOutcome outcome) => DomainText.Outcome(outcome);
    /// <summary>
    /// Only the Drift prediction gets the extra pointer to the --on-drift option, because
    /// that option decides what happens in that case. Every other prediction is returned exactly as
    /// DomainText words it.
    /// </summary>
    public static string Prediction(RevertPrediction prediction) =>
        prediction == RevertPrediction.Drift
            ? DomainText.Prediction(prediction) + " (politique --on-drift)"
            : DomainText.Prediction(prediction);
    public static string Drift(DriftKind kind) => DomainText.Drift(kind);
    /// <summary>
    /// A NotATestVirtualMachine denial adds a suggestion to use --dry-run. Every other denial code keeps the
    /// DomainText wording as it is.
    /// </summary>
    public static string WriteDenied(WriteDecision decision) =>
        decision.Denial == WriteDenialCode.NotATestVirtualMachine
            ? DomainText.WriteDenied(decision) + " Utilise --dry-run."
            : DomainText.WriteDenied(decision);

    /// <summary>
    /// These properties read DomainText on every access and keep no copy in this class.
    /// </summary>
    public static string Windows10Banner => DomainText.Windows10Banner;
    public static string NotConfirmed => DomainText.NotConfirmed;
    public static string EngineLocked => DomainText.EngineLocked;
}
