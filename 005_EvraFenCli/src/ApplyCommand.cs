using System.CommandLine;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.Cli;

/// <summary>
/// `apply` : planifie un profil intégré, un fichier de profil ou des tweaks choisis, affiche le plan
/// et, hors --dry-run, l'applique avec le journal (clé d'accès, confirmation ou --yes).
/// </summary>
internal static class ApplyCommand
{
    public static Command Create(CliHost host)
    {
        var profile = new Option<string?>("--profile") { Description = Text.ProfileOption };
        var ids = new Option<string[]>("--id") { Description = Text.IdOption };
        var parameters = new Option<string[]>("--param") { Description = Text.ParamOption };
        var dryRun = new Option<bool>("--dry-run") { Description = Text.DryRunOption };
        var yes = new Option<bool>("--yes") { Description = Text.YesOption };
        var acceptAdvanced = new Option<bool>("--accept-advanced") { Description = Text.AcceptAdvancedOption };
        var hardwareTest = new Option<bool>("--hardware-test") { Description = Text.HardwareTestOption };
        var json = new Option<bool>("--json") { Description = Text.JsonOption };

        var command = new Command("apply", Text.ApplyDescription)
        {
            profile, ids, parameters, dryRun, yes, acceptAdvanced, hardwareTest, json
        };

        command.SetAction(parse => CliApp.Guard(host, () => Run(host,
            parse.GetValue(profile),
            parse.GetValue(ids) ?? [],
            parse.GetValue(parameters) ?? [],
            new ApplyFlags(parse.GetValue(dryRun), parse.GetValue(yes), parse.GetValue(acceptAdvanced), parse.GetValue(hardwareTest)),
            parse.GetValue(json))));
        return command;
    }

    private static int Run(CliHost host, string? profile, string[] ids, string[] rawParameters, ApplyFlags flags, bool json)
    {
        if (profile is null && ids.Length == 0)
        {
            return Refuse(host, Text.NeedSelection);
        }

        var catalog = host.Engine.Catalog;
        var tweaks = new List<TweakDefinition>();
        var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        ProfileKind? kind = profile switch
        {
            "safe" => ProfileKind.Safe,
            "competitive" => ProfileKind.Competitive,
            "max" => ProfileKind.Max,
            _ => null
        };
        if (kind is { } builtIn)
        {
            tweaks.AddRange(ProfileResolver.Resolve(builtIn, catalog.All, host.Profile));
        }
        else if (profile is not null)
        {
            // Any other --profile value is a profile file.
            ResolvedProfile file;
            try
            {
                file = ProfileFile.Resolve(ProfileFile.Parse(File.ReadAllText(profile)), catalog);
            }
            catch (Exception problem) when (problem is ProfileFileException or IOException or UnauthorizedAccessException)
            {
                return Refuse(host, Text.ProfileUnreadable(profile, problem.Message));
            }

            foreach (var unknown in file.UnknownIds)
            {
                host.Error.WriteLine(Text.ProfileUnknownId(unknown));
            }

            tweaks.AddRange(file.Tweaks);
            foreach (var (id, values) in file.Parameters)
            {
                parameters[id] = values;
            }
        }

        foreach (var id in ids)
        {
            var definition = catalog.Find(id);
            if (definition is null)
            {
                return Refuse(host, "Tweak inconnu : " + id);
            }

            if (!tweaks.Contains(definition))
            {
                tweaks.Add(definition);
            }
        }

        // --param values replace the profile file's value of the same name; a name given again
        // adds one item to its list (one item per line, as in profile files).
        var given = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var raw in rawParameters)
        {
            var colon = raw.IndexOf(':');
            var equals = colon < 0 ? -1 : raw.IndexOf('=', colon);
            if (colon <= 0 || equals <= colon + 1)
            {
                return Refuse(host, Text.BadParam(raw));
            }

            var (id, name, value) = (raw[..colon], raw[(colon + 1)..equals], raw[(equals + 1)..]);
            if (!tweaks.Any(t => t.Id == id))
            {
                return Refuse(host, Text.ParamForUnselected(id));
            }

            if (!given.TryGetValue(id, out var values))
            {
                given[id] = values = new Dictionary<string, string>(StringComparer.Ordinal);
            }

            values[name] = values.TryGetValue(name, out var earlier) ? earlier + "\n" + value : value;
        }

        foreach (var (id, values) in given)
        {
            var merged = new Dictionary<string, string>(parameters.GetValueOrDefault(id) ?? values, StringComparer.Ordinal);
            foreach (var (name, value) in values)
            {
                merged[name] = value;
            }

            parameters[id] = merged;
        }

        var plan = new Planner(host.Engine).Plan(tweaks, host.Profile, host.Engine.ReadJournal().State,
            new PlanOptions { Parameters = parameters });
        var toApply = plan.ToApply.ToList();
        var stops = flags.DryRun || toApply.Count == 0;
        // With --json the plan is the document only when nothing is executed; otherwise the batch is.
        if (!json)
        {
            Render.Plan(host.Out, host.Engine.Os, plan, flags.DryRun ? "APPLY // SIMULATION" : "APPLY");
            host.Out.WriteLine();
        }
        else if (stops)
        {
            JsonOutput.Write(host.Out, new { schema = "evrafen.plan/1", tweaks = JsonOutput.Plan(plan) });
        }

        if (stops)
        {
            if (!json)
            {
                host.Out.WriteLine(flags.DryRun ? Text.NothingModified : Text.NothingToApply);
            }

            return ExitCodes.Success;
        }

        var advanced = toApply.Where(t => t.Definition.Tier == Tier.Advanced).Select(t => t.Definition.Id).ToList();
        if (advanced.Count > 0 && !flags.AcceptAdvanced)
        {
            return Refuse(host, Text.NeedAcceptAdvanced(advanced));
        }

        // Without a valid key nothing is changed.
        if (!LicenseCommand.Require(host))
        {
            return ExitCodes.LicenseRequired;
        }

        foreach (var reminder in new[]
                 {
                     kind == ProfileKind.Max ? Text.MaxReminder : null,
                     plan.RequiresRestorePoint ? Text.RestorePointRequired : null,
                     flags.HardwareTest ? Text.HardwareTestReminder : null
                 }.OfType<string>())
        {
            host.Error.WriteLine(reminder);
        }

        CliApp.Confirm(host, flags.Yes, $"Appliquer {toApply.Count} tweak(s) ? [o/N] ", json);
        host.Engine.HardwareTest = flags.HardwareTest;
        return CliApp.Execute(host, plan, json);
    }

    private static int Refuse(CliHost host, string message)
    {
        host.Error.WriteLine(message);
        return ExitCodes.InvalidArguments;
    }
}
