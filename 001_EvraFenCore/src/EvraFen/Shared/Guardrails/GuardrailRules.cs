/*
 * Decides whether one requested change may go ahead. Evaluate hands each request to a single
 * evaluator chosen by its kind. That evaluator tries its checks in order and returns the first
 * Deny it hits, or Allow. Each Deny carries a rule id and a French message for the user. The
 * static name sets and prefix lists are shared by several evaluators; for example, the anti-cheat
 * service names guard registry, service and process-end requests alike. Registry paths are
 * normalized first, so a WOW6432Node view or a numbered control set meets the same rules as the
 * canonical key.
 */
using System.Text.RegularExpressions;

namespace EvraFen.Shared.Guardrails;

/// <summary>Pure decision rules shared by the application and the broker (PLAN.md §6). No I/O here.</summary>
internal static class GuardrailRules
{
    /// <summary>
    /// This is the only task name EvaluateAgentTask accepts. It is compared ignoring case, so a
    /// request must name exactly this root-level task path.
    /// </summary>
    public const string AgentTaskPath = @"\EVRAFEN Agent";

    /// <summary>
    /// EvaluateService, the Services branch of EvaluateRegistry and EvaluateProcessEnd all consult
    /// these names; EvaluateProcessEnd strips .exe from the process name before looking it up here.
    /// Every set in this class compares names ignoring case.
    /// </summary>
    public static readonly HashSet<string> AntiCheatServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "vgc", "vgk", "EasyAntiCheat", "EasyAntiCheat_EOS", "EasyAntiCheatSys", "BEService", "BEDaisy",
        "FACEIT", "FACEITService", "EAAntiCheatService", "mhyprot2", "mhyprot3", "npggsvc", "xhunter1",
    };

    /// <summary>
    /// These names are checked at two strengths: EvaluateRegistry refuses any edit under their
    /// Services keys, while EvaluateService refuses only a request whose value is "Disabled".
    /// </summary>
    public static readonly HashSet<string> SecurityServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "WinDefend", "WdNisSvc", "WdNisDrv", "WdFilter", "WdBoot", "Sense", "SecurityHealthService", "wscsvc", "mpssvc",
        "BFE", "wuauserv", "UsoSvc", "WaaSMedicSvc", "CryptSvc", "EventLog", "RpcSs", "RpcEptMapper", "DcomLaunch",
        "SamSs", "LSM", "AppIDSvc", "KeyIso", "VaultSvc", "TrustedInstaller",
    };

    /// <summary>
    /// EvaluateIfeo is the only reader of this set: a PerfOptions value for one of these
    /// executables may only be deleted, never created or changed.
    /// </summary>
    public static readonly HashSet<string> ProtectedExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "csrss.exe", "smss.exe", "wininit.exe", "winlogon.exe", "lsass.exe", "services.exe", "svchost.exe", "dwm.exe",
        "audiodg.exe", "explorer.exe", "fontdrvhost.exe", "sihost.exe", "ctfmon.exe", "conhost.exe", "taskhostw.exe",
        "MsMpEng.exe", "NisSrv.exe", "SecurityHealthService.exe", "MpDefenderCoreService.exe",
        "vgc.exe", "vgtray.exe", "EasyAntiCheat.exe", "EasyAntiCheat_EOS.exe", "BEService.exe", "FACEIT.exe",
        "faceitservice.exe", "EAAntiCheat.GameServiceLauncher.exe",
    };

    /// <summary>
    /// EvaluateProcessEnd refuses these names before any other name check. Entries without .exe are
    /// matched as given, because the lookup uses the requested name unchanged apart from case.
    /// </summary>
    public static readonly HashSet<string> CriticalProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        // Noyau et comptes rendus.
        "System Idle Process", "System", "Registry", "Secure System", "Memory Compression",
        "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe", "LsaIso.exe",
        // Services partagés et interface.
        "svchost.exe", "dwm.exe", "fontdrvhost.exe", "explorer.exe", "sihost.exe", "ctfmon.exe", "audiodg.exe",
        "conhost.exe", "taskhostw.exe", "userinit.exe", "LogonUI.exe", "WmiPrvSE.exe", "dllhost.exe",
        "RuntimeBroker.exe", "ShellExperienceHost.exe", "StartMenuExperienceHost.exe", "SearchHost.exe", "TextInputHost.exe",
        // Sécurité.
        "MsMpEng.exe", "NisSrv.exe", "MpDefenderCoreService.exe", "SecurityHealthService.exe",
        "SecurityHealthSystray.exe", "smartscreen.exe",
    };

    /// <summary>
    /// This set is checked on the full name, and AntiCheatServices on the same name minus .exe, so
    /// an anti-cheat is caught through either list.
    /// </summary>
    public static readonly HashSet<string> AntiCheatProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "vgc.exe", "vgtray.exe", "EasyAntiCheat.exe", "EasyAntiCheat_EOS.exe", "BEService.exe", "FACEIT.exe",
        "faceitservice.exe", "EAAntiCheat.GameServiceLauncher.exe",
    };

    /// <summary>
    /// Each folder ends in a backslash, so StartsWith matches tasks inside the folder but not a
    /// sibling whose name merely begins the same way, such as \Microsoft\Windows\WindowsUpdateX\.
    /// </summary>
    private static readonly string[] ProtectedTaskFolders =
    {
        @"\Microsoft\Windows\Windows Defender\", @"\Microsoft\Windows\WindowsUpdate\",
        @"\Microsoft\Windows\UpdateOrchestrator\", @"\Microsoft\Windows\WaaSMedic\", @"\Microsoft\Windows\ExploitGuard\",
    };

    /// <summary>
    /// These are the only BCD elements a deletion may target; EvaluateBcd refuses every add or
    /// change before this set is consulted.
    /// </summary>
    public static readonly HashSet<string> BcdDetoxElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "useplatformclock", "tscsyncpolicy", "x2apicpolicy", "uselegacyapicmode", "numproc", "truncatememory", "removememory",
        "msi", "configaccesspolicy", "increaseuserva", "debug", "bootdebug", "testsigning", "nointegritychecks", "disableelamdrivers",
    };

    /// <summary>
    /// Allows one to 128 letters, digits, spaces, dots, underscores, parentheses or hyphens,
    /// followed by .exe. Without IgnoreCase the suffix must be lower case, so GAME.EXE fails. A
    /// backslash can never appear, which keeps an IFEO executable segment to a single key name.
    /// </summary>
    private static readonly Regex ExeNamePattern = new(@"^[A-Za-z0-9 ._()\-]{1,128}\.exe$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a numbered control set such as SYSTEM\ControlSet001\ (exactly three digits, any
    /// case) so that NormalizeRegistryPath can rewrite it.
    /// </summary>
    private static readonly Regex ControlSetPattern = new(@"^SYSTEM\\ControlSet\d{3}\\", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Préfixes des applications que GALROZA ne supprime jamais (liste alignée sur <c>AppBloat.cs</c>).</summary>
    public static readonly string[] ProtectedAppxPrefixes =
    {
        "Microsoft.WindowsStore", "Microsoft.StorePurchaseApp", "Microsoft.DesktopAppInstaller", "Microsoft.WindowsCamera",
        "Microsoft.Windows.Photos", "Microsoft.WindowsCalculator", "Microsoft.WindowsNotepad", "Microsoft.WindowsTerminal",
        "Microsoft.Paint", "Microsoft.ScreenSketch", "Microsoft.SecHealthUI", "Microsoft.VCLibs", "Microsoft.UI.Xaml",
        "Microsoft.NET.Native", "Microsoft.WindowsAppRuntime", "Microsoft.MicrosoftEdge", "Microsoft.HEIFImageExtension",
        "Microsoft.HEVCVideoExtension", "Microsoft.VP9VideoExtensions", "Microsoft.WebMediaExtensions", "Microsoft.WebpImageExtension",
        "Microsoft.RawImageExtension", "Microsoft.AV1VideoExtension", "Microsoft.MPEG2VideoExtension",
        "Microsoft.AVCEncoderVideoExtension", "Microsoft.LanguageExperiencePack", "Microsoft.XboxIdentityProvider", "Microsoft.Xbox.TCUI",
        "Microsoft.GamingServices", "Microsoft.OneDriveSync", "Microsoft.OneDrive",
    };

    /// <summary>
    /// This is the hive-relative IFEO root. EvaluateRegistry routes everything beneath it to
    /// EvaluateIfeo, which slices the path right after this prefix.
    /// </summary>
    private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

    /// <summary>
    /// Applies the same pattern that EvaluateIfeo applies to IFEO executable key names.
    /// </summary>
    public static bool IsExecutableName(string name) => ExeNamePattern.IsMatch(name);

    public static GuardVerdict Evaluate(GuardRequest request)
    {
        // A null request throws instead of yielding a verdict.
        if (request is null) throw new ArgumentNullException(nameof(request));
        // Each kind goes to exactly one evaluator; a kind with no case here falls to the default
        // arm and is allowed.
        return request.Kind switch
        {
            GuardTargetKind.Registry => EvaluateRegistry(request),
            GuardTargetKind.Service => EvaluateService(request),
            GuardTargetKind.ScheduledTask => EvaluateTask(request),
            GuardTargetKind.Bcd => EvaluateBcd(request),
            GuardTargetKind.Appx => EvaluateAppx(request),
            GuardTargetKind.AgentTask => EvaluateAgentTask(request),
            GuardTargetKind.QosPolicy => EvaluateQos(request),
            GuardTargetKind.ProcessEnd => EvaluateProcessEnd(request),
            _ => GuardVerdict.Allow,
        };
    }

    private static GuardVerdict EvaluateProcessEnd(GuardRequest r)
    {
        // A null name becomes empty, which matches none of the sets, so such a request is judged
        // by the value check alone.
        var name = r.Name ?? string.Empty;
        // A missing value, an empty value and exactly "0" are all refused; a request must carry
        // some other value to reach the name checks.
        if (string.IsNullOrEmpty(r.Value) || r.Value == "0")
            return Deny("GR-PROC-01", "Les processus des services et du système (session 0) ne se ferment jamais depuis GALROZA.");
        if (CriticalProcesses.Contains(name))
            return Deny("GR-PROC-02", "Ce processus fait partie de Windows ou de sa sécurité : GALROZA ne le ferme jamais.");

        // Drops a trailing .exe in any case, so "BEService.exe" becomes "BEService" and the
        // service list can be checked too. A name without the suffix is used unchanged.
        var serviceName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        if (AntiCheatProcesses.Contains(name) || AntiCheatServices.Contains(serviceName))
            return Deny("GR-PROC-03", "Les anti-cheats ne se ferment jamais depuis GALROZA.");
        return GuardVerdict.Allow;
    }

    /// <summary>
    /// Builds the canonical form the registry rules compare against. Empty segments from doubled or
    /// edge backslashes vanish, WOW6432Node segments are dropped wherever they occur, and each
    /// remaining segment is trimmed. For example, "\SOFTWARE\WOW6432Node\Microsoft\Windows
    /// Defender\" becomes "SOFTWARE\Microsoft\Windows Defender", which GR-REG-02 then catches.
    /// </summary>
    public static string NormalizeRegistryPath(string path)
    {
        var segments = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var cleaned = new List<string>(segments.Length);
        foreach (var s in segments)
        {
            // WOW6432Node/CcsContrôle normaux n'altèrent pas l'identité de la clé.
            if (string.Equals(s, "WOW6432Node", StringComparison.OrdinalIgnoreCase)) continue;
            cleaned.Add(s.Trim());
        }

        var result = string.Join(@"\", cleaned);
        // Slicing at the length of "SYSTEM\ControlSet000\" (21 characters) works for any
        // three-digit set, because the pattern fixes the prefix length.
        // "SYSTEM\ControlSet001\Services\X" thus becomes "SYSTEM\CurrentControlSet\Services\X".
        if (ControlSetPattern.IsMatch(result))
            result = @"SYSTEM\CurrentControlSet\" + result[@"SYSTEM\ControlSet000\".Length..];
        return result;
    }

    /// <summary>
    /// Rules are tried top to bottom and the first one whose path matches decides. A specific rule
    /// must therefore stay above any broader one covering the same key, such as the Defender policy
    /// rule above the generic fallthrough. A path that no rule claims is allowed.
    /// </summary>
    private static GuardVerdict EvaluateRegistry(GuardRequest r)
    {
        // Normalizing first makes 32-bit views and numbered control sets hit the same rules as
        // their canonical keys.
        var path = NormalizeRegistryPath(r.Path ?? string.Empty);
        var name = r.Name ?? string.Empty;

        // Microsoft Defender / Windows Update, stratégies dures : suppression seulement.
        if (Under(path, @"SOFTWARE\Policies\Microsoft\Windows Defender"))
            return r.IsDelete ? GuardVerdict.Allow : Deny("GR-REG-01", "Les stratégies Microsoft Defender ne peuvent être que supprimées (jamais désactiver Defender).");
        // Unlike the policy key above, this key refuses deletion as well.
        if (Under(path, @"SOFTWARE\Microsoft\Windows Defender"))
            return Deny("GR-REG-02", "La configuration de Microsoft Defender n'est jamais modifiée.");
        if (Under(path, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate"))
            return r.IsDelete ? GuardVerdict.Allow : Deny("GR-REG-03", "Les stratégies Windows Update ne peuvent être que supprimées (jamais bloquer les mises à jour).");

        // Valeurs de sécurité : réactivation seulement.
        if (Is(path, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
        {
            // ValueIs is false for any delete, so removing EnableLUA is refused too; only writing
            // exactly "1" passes.
            if (NameIs(name, "EnableLUA"))
                return ValueIs(r, "1") ? GuardVerdict.Allow : Deny("GR-REG-04", "Le contrôle de compte d'utilisateur (UAC) ne peut être que réactivé (EnableLUA = 1).");
            if (NameIs(name, "ConsentPromptBehaviorAdmin"))
                return ValueIs(r, "5") ? GuardVerdict.Allow : Deny("GR-REG-05", "Le consentement UAC ne peut être remis qu'à sa valeur par défaut (5).");
            if (NameIs(name, "PromptOnSecureDesktop"))
                return ValueIs(r, "1") ? GuardVerdict.Allow : Deny("GR-REG-06", "Le bureau sécurisé UAC ne peut être que réactivé.");
        }
        // Only this value name is caught here; other values under the same key fall through to
        // later rules.
        if (Is(path, @"SOFTWARE\Policies\Microsoft\Windows\System") && NameIs(name, "EnableSmartScreen"))
            return r.IsDelete ? GuardVerdict.Allow : Deny("GR-REG-07", "La stratégie SmartScreen ne peut être que supprimée.");
        // This is the reverse of the UAC rules: deletion is allowed, and so is any value except
        // "Off" in any case.
        if (Is(path, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer") && NameIs(name, "SmartScreenEnabled"))
            return r.IsDelete || !string.Equals(r.Value, "Off", StringComparison.OrdinalIgnoreCase)
                ? GuardVerdict.Allow
                : Deny("GR-REG-08", "SmartScreen ne peut pas être désactivé.");
        // Under covers every profile subkey beneath FirewallPolicy. Deletion is refused because
        // ValueIs is false for deletes.
        if (Under(path, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy") && NameIs(name, "EnableFirewall"))
            return ValueIs(r, "1") ? GuardVerdict.Allow : Deny("GR-REG-09", "Le pare-feu Windows ne peut être que réactivé.");
        // Within the policy key, a write passes only when it sets EnableFirewall to exactly "1";
        // every other name or value is refused unless it is a deletion.
        if (Under(path, @"SOFTWARE\Policies\Microsoft\WindowsFirewall"))
            return r.IsDelete || (NameIs(name, "EnableFirewall") && ValueIs(r, "1"))
                ? GuardVerdict.Allow
                : Deny("GR-REG-10", "Les stratégies du pare-feu ne peuvent être que supprimées ou réactivées.");

        // Mitigations matériel/système : jamais touchées.
        if (Is(path, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"))
        {
            if (NameIs(name, "FeatureSettingsOverride") || NameIs(name, "FeatureSettingsOverrideMask"))
                return r.IsDelete ? GuardVerdict.Allow : Deny("GR-REG-11", "Les mitigations Spectre/Meltdown ne peuvent jamais être désactivées.");
            // Deletion is refused, and a write must contain pagefile.sys somewhere in its text, in
            // any case. A value containing C:\pagefile.sys passes; an empty value fails.
            if (NameIs(name, "PagingFiles"))
                return !r.IsDelete && (r.Value ?? string.Empty).Contains("pagefile.sys", StringComparison.OrdinalIgnoreCase)
                    ? GuardVerdict.Allow
                    : Deny("GR-REG-13", "Le fichier d'échange ne peut jamais être désactivé.");
        }
        // These values are delete-only, like the memory-management overrides above.
        if (Is(path, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel") && (NameIs(name, "MitigationOptions") || NameIs(name, "MitigationAuditOptions")))
            return r.IsDelete ? GuardVerdict.Allow : Deny("GR-REG-12", "Les mitigations d'exploitation du système ne peuvent pas être modifiées.");

        // VBS / HVCI / LSA / Device Guard.
        if (Under(path, @"SYSTEM\CurrentControlSet\Control\DeviceGuard") || Under(path, @"SOFTWARE\Policies\Microsoft\Windows\DeviceGuard")
            || Under(path, @"SYSTEM\CurrentControlSet\Control\Lsa"))
            return Deny("GR-REG-14", "VBS, l'intégrité de la mémoire et la protection LSA ne sont jamais modifiées.");

        // Shell / Userinit / AppInit (persistance et détournement de démarrage).
        if ((Is(path, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon") && (NameIs(name, "Shell") || NameIs(name, "Userinit")))
            || (Is(path, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows") && (NameIs(name, "AppInit_DLLs") || NameIs(name, "LoadAppInit_DLLs"))))
            return Deny("GR-REG-15", "Les points de chargement de session et d'injection de DLL ne sont jamais modifiés.");

        // Paramètres d'appareil : une seule valeur (PLAN.md §13.2 — portée minimale).
        if (Under(path, @"SYSTEM\CurrentControlSet\Enum"))
            return EvaluateDeviceKey(path, name, r);

        // IFEO : durcissement d'un PerfOptions par exécutable.
        if (Under(path, Ifeo))
            return EvaluateIfeo(path, name, r);

        // Services : jamais ceux de sécurité ni anti-cheat (badge « Indispensable »).
        if (Under(path, @"SYSTEM\CurrentControlSet\Services"))
        {
            // Takes the first segment after the Services key.
            // "SYSTEM\CurrentControlSet\Services\WinDefend\Parameters" gives "WinDefend", which
            // GR-REG-17 refuses. The Services key itself yields an empty name and is allowed.
            var serviceName = path.Length > @"SYSTEM\CurrentControlSet\Services".Length
                ? path[(@"SYSTEM\CurrentControlSet\Services\".Length)..].Split('\\')[0]
                : string.Empty;
            if (serviceName.Length > 0 && AntiCheatServices.Contains(serviceName))
                return Deny("GR-REG-16", "Les services et pilotes anti-cheat ne sont jamais modifiés.");
            if (serviceName.Length > 0 && SecurityServices.Contains(serviceName))
                return Deny("GR-REG-17", "Les services de sécurité ne se modifient pas par le registre.");
        }

        // Reached by every path no rule above claimed, including service keys whose name is in
        // neither list.
        return GuardVerdict.Allow;
    }

    /// <summary>
    /// Only a value directly inside &lt;exe&gt;\PerfOptions can pass; everything else under IFEO is
    /// refused, including values on the executable key itself.
    /// </summary>
    private static GuardVerdict EvaluateIfeo(string path, string name, GuardRequest r)
    {
        // Skips the prefix and its separating backslash. For the IFEO root itself, the empty
        // remainder splits into one segment and is refused below.
        var after = path.Length > Ifeo.Length ? path[(Ifeo.Length + 1)..] : string.Empty;
        var segments = after.Split('\\');
        // Exactly two segments are required: "game.exe\PerfOptions" passes, while "game.exe" or
        // "game.exe\PerfOptions\X" is refused.
        if (segments.Length != 2 || !string.Equals(segments[1], "PerfOptions", StringComparison.OrdinalIgnoreCase))
            return Deny("GR-IFEO-01", "Sous IFEO, seule la clé PerfOptions d'un exécutable est autorisée (jamais Debugger ni GlobalFlag).");

        var exe = segments[0];
        if (!ExeNamePattern.IsMatch(exe))
            return Deny("GR-IFEO-02", "Nom d'exécutable IFEO invalide.");
        // A request for a protected executable continues to the value checks only if it is a
        // deletion.
        if (ProtectedExecutables.Contains(exe) && !r.IsDelete)
            return Deny("GR-IFEO-03", "La priorité d'un processus système ou anti-cheat ne peut pas être modifiée (seule sa suppression est permise).");

        // The value must match one of the listed strings exactly, so "4", "03" or " 3" is refused;
        // a deletion bypasses the value check.
        if (NameIs(name, "CpuPriorityClass"))
            return r.IsDelete || ValueIn(r, "1", "2", "3", "5", "6")
                ? GuardVerdict.Allow
                : Deny("GR-IFEO-04", "CpuPriorityClass autorisé : 1, 2, 3, 5 ou 6 (jamais Temps réel).");
        if (NameIs(name, "IoPriority"))
            return r.IsDelete || ValueIn(r, "0", "1", "2")
                ? GuardVerdict.Allow
                : Deny("GR-IFEO-05", "IoPriority autorisé : 0, 1 ou 2.");
        // Any other value name is refused, even for deletion.
        return Deny("GR-IFEO-06", "Sous PerfOptions, seules CpuPriorityClass et IoPriority sont autorisées.");
    }

    private static GuardVerdict EvaluateDeviceKey(string path, string name, GuardRequest r)
    {
        // Allows one value in one place: the path must end with the MSI properties subkey of some
        // device, and the name must be MSISupported.
        if (!path.EndsWith(@"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties", StringComparison.OrdinalIgnoreCase)
            || !NameIs(name, "MSISupported"))
            return Deny("GR-DEV-01", "Sous Enum, seule la valeur MSISupported d'un appareil est modifiable (jamais MessageNumberLimit ni la configuration du pilote).");
        // A deletion passes; a write must be exactly "0" or "1".
        return r.IsDelete || ValueIn(r, "0", "1")
            ? GuardVerdict.Allow
            : Deny("GR-DEV-02", "MSISupported n'accepte que 0 ou 1.");
    }

    /// <summary>
    /// An anti-cheat service is refused for any requested change. A security service is refused
    /// only when the requested value is "Disabled"; any other value for it, and every other
    /// service, is allowed.
    /// </summary>
    private static GuardVerdict EvaluateService(GuardRequest r)
    {
        if (AntiCheatServices.Contains(r.Name))
            return Deny("GR-SVC-01", "Les services et pilotes anti-cheat ne sont jamais modifiés.");
        if (SecurityServices.Contains(r.Name) && string.Equals(r.Value, "Disabled", StringComparison.OrdinalIgnoreCase))
            return Deny("GR-SVC-02", "Un service de sécurité ou de mise à jour ne peut jamais être désactivé.");
        return GuardVerdict.Allow;
    }

    private static GuardVerdict EvaluateTask(GuardRequest r)
    {
        // Only a request to disable (value "false", any case) is checked; enabling, or any other
        // value, is allowed for every task.
        if (!string.Equals(r.Value, "false", StringComparison.OrdinalIgnoreCase))
            return GuardVerdict.Allow;
        foreach (var folder in ProtectedTaskFolders)
        {
            // This is a prefix match, so a task in any subfolder of a protected folder is covered
            // too.
            if (r.Name.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                return Deny("GR-TASK-01", "Les tâches de sécurité et de mise à jour ne sont jamais désactivées.");
        }
        return GuardVerdict.Allow;
    }

    /// <summary>
    /// The prefix test is ordinal, so case must match exactly, and a null name is refused.
    /// </summary>
    private static GuardVerdict EvaluateQos(GuardRequest r)
    {
        // Les stratégies réseau QoS d'GALROZA portent le préfixe « EVRAFEN - » ; rien d'autre n'est touché (D5).
        if (r.Name is null || !r.Name.StartsWith("EVRAFEN - ", StringComparison.Ordinal))
            return Deny("GR-QOS-01", "Seules les règles QoS d'GALROZA (« EVRAFEN - … ») peuvent être créées ou supprimées.");
        // A null value skips the DSCP check. Otherwise the value must parse as an
        // invariant-culture integer from 0 to 63, surrounding spaces allowed: "46" passes, while
        // "64" or "ef" fails.
        if (r.Value is not null && (!int.TryParse(r.Value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var dscp) || dscp is < 0 or > 63))
            return Deny("GR-QOS-02", "La valeur DSCP doit être comprise entre 0 et 63.");
        return GuardVerdict.Allow;
    }

    /// <summary>
    /// A null value skips the executable check, so such a request is judged by its name alone.
    /// Otherwise the value must end with \EvraFen.exe, in any case.
    /// </summary>
    private static GuardVerdict EvaluateAgentTask(GuardRequest r)
    {
        if (!string.Equals(r.Name, AgentTaskPath, StringComparison.OrdinalIgnoreCase))
            return Deny("GR-TASK-02", "Seule la tâche de l'agent EVRAFEN peut être créée ou supprimée.");
        if (r.Value is not null && !r.Value.EndsWith(@"\EvraFen.exe", StringComparison.OrdinalIgnoreCase))
            return Deny("GR-TASK-03", "La tâche de l'agent ne lance que EvraFen.exe.");
        return GuardVerdict.Allow;
    }

    /// <summary>
    /// Only removals are judged further. A removal is refused when the package name starts with a
    /// protected prefix, for example "Microsoft.VCLibs.140.00" matching "Microsoft.VCLibs".
    /// </summary>
    private static GuardVerdict EvaluateAppx(GuardRequest r)
    {
        if (!r.IsDelete)
            return Deny("GR-APPX-01", "Une application n'est jamais installée ni modifiée par GALROZA, seulement supprimée (D7).");
        foreach (var prefix in ProtectedAppxPrefixes)
        {
            if (r.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return Deny("GR-APPX-02", "Cette application fait partie de la liste protégée (Store, sécurité, codecs, Xbox, OneDrive…).");
        }
        return GuardVerdict.Allow;
    }

    private static GuardVerdict EvaluateBcd(GuardRequest r)
    {
        if (!r.IsDelete)
            return Deny("GR-BCD-01", "Aucune valeur BCD n'est jamais ajoutée ni modifiée (seule la Détox peut en supprimer).");
        // Element names are compared ignoring case.
        return BcdDetoxElements.Contains(r.Name) ? GuardVerdict.Allow : Deny("GR-BCD-02", "Cet élément BCD ne fait pas partie de la liste de la Détox.");
    }

    /// <summary>
    /// True for the prefix itself or anything below it. The added backslash keeps "...\Windows
    /// DefenderX" from counting as under "...\Windows Defender".
    /// </summary>
    private static bool Under(string path, string prefix)
        => string.Equals(path, prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix + @"\", StringComparison.OrdinalIgnoreCase);

    private static bool Is(string path, string other) => string.Equals(path, other, StringComparison.OrdinalIgnoreCase);

    private static bool NameIs(string name, string other) => string.Equals(name, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// False for every delete, so a rule built on it refuses deletion unless it tests IsDelete
    /// itself; the value comparison is ordinal and exact.
    /// </summary>
    private static bool ValueIs(GuardRequest r, string value) => !r.IsDelete && string.Equals(r.Value, value, StringComparison.Ordinal);

    /// <summary>
    /// Same contract as ValueIs for a set of accepted strings: false for any delete, otherwise true
    /// on the first exact match.
    /// </summary>
    private static bool ValueIn(GuardRequest r, params string[] values)
    {
        if (r.IsDelete) return false;
        foreach (var v in values)
            if (string.Equals(r.Value, v, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Every refusal passes through here with a rule id such as GR-REG-01 and a French message
    /// shown to the user.
    /// </summary>
    private static GuardVerdict Deny(string ruleId, string message) => GuardVerdict.Deny(ruleId, message);
}
