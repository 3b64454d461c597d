/*
 * Plans a batch of tweaks by reading the system without changing it. Plan seeds a set of active
 * tweak IDs and a set of exclusive groups from the journal, then walks the tweaks in a fixed order
 * and asks PlanTweak for a verdict on each. PlanTweak checks the journal, conditions and group,
 * resolves parameters, then builds one primitive per action and passes it through availability,
 * guardrail and read checks, folding the action results into one pertinence. Each tweak that will
 * apply grows the shared sets and may set a pending power scheme, so later tweaks are judged
 * against it.
 */
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Engine;

/// <summary>
/// Transforme une liste de tweaks et une journal en un <see cref="BatchPlan"/>.
/// La planification lit l'état du système sans le modifier.
/// </summary>
public sealed class Planner
{
    private readonly EngineContext _context;

    public Planner(EngineContext context)
    {
        _context = context;
    }


    public BatchPlan Plan(
        IEnumerable<TweakDefinition> tweaks,
        SystemProfile profile,
        JournalState journal,
        PlanOptions? options = null)
    {
        options ??= PlanOptions.Default;


        // Seeded from the journal and then grown by each tweak that will apply; conditions see
        // this set as the tweaks that are present.
        var occupied = new HashSet<string>(journal.ActiveTweakIds, StringComparer.Ordinal);

        //Les groupes déjà occupés par les tweaks actifs restent exclusifs.
        var takenGroups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var active in journal.Active)
        {
            // An active tweak that the catalog no longer finds reserves no group.
            var group = _context.Catalog.Find(active.TweakId)?.ExclusiveGroup;
            if (group is not null)
            {
                takenGroups.Add(group);
            }
        }

        var planned = new List<PlannedTweak>();
        Guid? pendingPlan = null;

        // Order, then ordinal Id, makes the plan deterministic: of two tweaks in one exclusive
        // group, the lower Order (or, on a tie, the lower Id) is planned first and takes the
        // group, and the other gets ExclusiveGroupTaken.
        foreach (var tweak in tweaks.OrderBy(t => t.Order).ThenBy(t => t.Id, StringComparer.Ordinal))
        {
            var entry = PlanTweak(tweak, profile, journal, occupied, takenGroups, options, pendingPlan);
            planned.Add(entry);

            if (entry.WillApply)
            {
                //Un tweak qui va appliquer réserve ses ressources pour la suite.
                occupied.Add(tweak.Id);
                if (tweak.ExclusiveGroup is not null)
                {
                    takenGroups.Add(tweak.ExclusiveGroup);
                }

                // Only the tweak's last scheme action counts; later power settings that name no
                // scheme are then aimed at this scheme instead of the current one.
                if (tweak.Actions.OfType<PowerSchemeAction>().LastOrDefault() is { } schemeAction)
                {
                    pendingPlan = schemeAction.Scheme;
                }
            }
        }

        return new BatchPlan(planned)
        {
            RestorePointRequested = options.RequireRestorePoint,
            Session = options.Session
        };
    }



    /// <summary>
    /// Returns on the first check that decides the tweak; actions planned before a failure stay in
    /// the returned entry.
    /// </summary>
    private PlannedTweak PlanTweak(
        TweakDefinition tweak,
        SystemProfile profile,
        JournalState journal,
        IReadOnlySet<string> present,
        HashSet<string> takenGroups,
        PlanOptions options,
        Guid? pendingPlan)
    {
        // Checked before IgnoreConditions, so an active tweak is reported as already applied even
        // when conditions are ignored.
        if (journal.ActiveTweakIds.Contains(tweak.Id))
        {
            return new PlannedTweak(tweak, PertinenceKind.AlreadyApplied,
                new Reason(ReasonCode.AlreadyApplied), Array.Empty<PlannedAction>());
        }

        if (!options.IgnoreConditions)
        {
            // The present set holds both journal-active tweaks and those planned to apply earlier
            // in this batch; a non-null reason stops the tweak.
            var blocked = ConditionEvaluator.Evaluate(tweak.Conditions, profile, present);
            if (blocked is not null)
            {
                return new PlannedTweak(tweak, PertinenceKind.NotPertinent, blocked,
                    Array.Empty<PlannedAction>());
            }

            if (tweak.ExclusiveGroup is { } group && takenGroups.Contains(group))
            {
                return new PlannedTweak(tweak, PertinenceKind.NotPertinent,
                    new Reason(ReasonCode.ExclusiveGroupTaken, group), Array.Empty<PlannedAction>());
            }
        }

        // Guided tweaks stop here: their parameters and actions are neither resolved nor read.
        if (tweak.Guided is { } guided)
        {
            return PlanGuided(tweak, guided);
        }


        // A missing or invalid parameter yields NeedsParameter before any primitive is built.
        var (values, valueProblem) = ResolveParameters(tweak, profile, options);
        if (valueProblem is not null)
        {
            return new PlannedTweak(tweak, PertinenceKind.NeedsParameter, valueProblem, Array.Empty<PlannedAction>());
        }

        var plannedActions = new List<PlannedAction>();
        var anyPresent = false;
        var allSatisfied = true;

        for (var i = 0; i < tweak.Actions.Count; i++)
        {
            var definition = tweak.Actions[i];
            // A scheme-less power setting that follows a planned scheme change targets the pending
            // scheme. Its action is recorded with OnPendingPlan set.
            var blockedByPlan = definition is PowerSettingAction { Scheme: null } && pendingPlan is not null;
            IActionPrimitive primitive;
            try
            {
                // The pending scheme comes from an earlier tweak of this batch, so this primitive
                // is built directly against it instead of through the factory, and does not
                // receive the resolved values.
                primitive = blockedByPlan
                    ? new PowerSettingPrimitive((PowerSettingAction)definition, _context.Services.Power, pendingPlan!.Value)
                    : _context.Primitives.Create(definition, values);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return new PlannedTweak(tweak, PertinenceKind.Blocked,
                    ReadFailure(ex), plannedActions);
            }

            if (primitive.Unavailable is { } reason)
            {
                // Unmet requirements or an unsupported platform block the tweak; any other
                // unavailability only makes it not pertinent.
                var kind = reason.Code is ReasonCode.RequiresUnmet or ReasonCode.PlatformUnsupported
                    ? PertinenceKind.Blocked
                    : PertinenceKind.NotPertinent;
                return new PlannedTweak(tweak, kind, reason, plannedActions);
            }

            // The guardrail is consulted before the state is read; a denial carries the rule ID
            // and message.
            var verdict = GuardrailRules.Evaluate(primitive.GuardRequest);
            if (!verdict.Allowed)
            {
                return new PlannedTweak(tweak, PertinenceKind.Blocked,
                    new Reason(ReasonCode.GuardrailDenied, verdict.RuleId, verdict.Message), plannedActions);
            }

            PrimitiveState state;
            try
            {
                state = primitive.Read();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return new PlannedTweak(tweak, PertinenceKind.Blocked, ReadFailure(ex), plannedActions);
            }

            // A target the machine lacks fails the tweak unless the action is Optional; an
            // optional absent action is kept with TargetAbsent set and counts neither as present
            // nor as unsatisfied.
            if (!primitive.CanApply(state))
            {
                //Optional permet à un tweak de renoncer à un réglage absent de la machine.
                if (!definition.Optional)
                {
                    return new PlannedTweak(tweak, PertinenceKind.NotPertinent,
                        new Reason(ReasonCode.TargetMissing, primitive.Target), plannedActions);
                }

                plannedActions.Add(new PlannedAction(i, primitive.Target,
                    primitive.Describe(state), primitive.DescribeDesired(), Satisfied: false, TargetAbsent: true,
                    OnPendingPlan: blockedByPlan));
                continue;
            }

            anyPresent = true;
            var satisfied = primitive.IsSatisfied(state);
            allSatisfied &= satisfied;


            plannedActions.Add(new PlannedAction(i, primitive.Target,
                primitive.Describe(state), primitive.DescribeDesired(), satisfied, TargetAbsent: false,
                OnPendingPlan: blockedByPlan));
        }

        // Also reached when the tweak has no actions, or when every action was optional and
        // absent.
        if (!anyPresent)
        {
            return new PlannedTweak(tweak, PertinenceKind.NotPertinent, new Reason(ReasonCode.AllTargetsAbsent),
                plannedActions);
        }

        if (!allSatisfied)
        {
            // One unsatisfied present action makes the tweak Pertinent; only this result carries
            // the resolved parameter values.
            return new PlannedTweak(tweak, PertinenceKind.Pertinent, null, plannedActions) { Parameters = values };
        }

        return new PlannedTweak(tweak, PertinenceKind.AlreadyOptimal, new Reason(ReasonCode.AlreadyOptimal),
            plannedActions);
    }

    /// <summary>
    /// Describes what the machine refused to provide.
    /// </summary>
    internal static Reason ReadFailure(Exception ex) => ex switch
    {
        UnauthorizedAccessException =>
            new Reason(ReasonCode.ReadRequiresAdministrator),
        _ => new Reason(ReasonCode.ReadFailed,
            ex.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? ex.GetType().Name)
    };

    /// <summary>
    /// The detector must answer exactly true; a null answer, an exception or no detector leaves the
    /// step Guided, with its URI as the reason detail.
    /// </summary>
    private PlannedTweak PlanGuided(TweakDefinition tweak, GuidedStep guided)
    {
        var done = false;
        if (guided.Detector is { } detector)
        {
            try { done = _context.Services.GuidedChecks.IsDone(detector) == true; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { done = false; }
        }

        return done
            ? new PlannedTweak(tweak, PertinenceKind.AlreadyOptimal, new Reason(ReasonCode.AlreadyOptimal),
                Array.Empty<PlannedAction>())
            : new PlannedTweak(tweak, PertinenceKind.Guided, new Reason(ReasonCode.GuidedStep, guided.Uri),
                Array.Empty<PlannedAction>());
    }


    /// <summary>
    /// Résout les valeurs d'une application paramétrable. Valeurs absentes : défaut tiré du profil.
    /// </summary>
    internal static (IReadOnlyDictionary<string, string>, Reason?) ResolveParameters(
        TweakDefinition tweak, SystemProfile profile, PlanOptions options)
    {
        if (tweak.Parameters.Count == 0)
        {
            return (PlanOptions.NoValues, null);
        }

        // Values are looked up by tweak ID, then by parameter name; a given value wins over the
        // profile default.
        var given = options.Parameters.GetValueOrDefault(tweak.Id) ?? PlanOptions.NoValues;
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var parameter in tweak.Parameters)
        {
            var value = given.GetValueOrDefault(parameter.Name) ?? DefaultValue(parameter, profile);

            // A blank value, or a missing one with no default, stops at that parameter with
            // ParameterRequired and drops the values resolved so far.
            if (string.IsNullOrWhiteSpace(value))
            {
                return (PlanOptions.NoValues, new Reason(ReasonCode.ParameterRequired, parameter.Name));
            }

            switch (parameter.Kind)
            {
                case TweakParameterKind.Choice:
                    // Matching trims and ignores case, but the catalog's spelling is stored: "
                    // high " matches the choice "High" and is kept as "High".
                    var choice = parameter.Choices.FirstOrDefault(c =>
                        string.Equals(c, value.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (choice is null)
                    {
                        return (PlanOptions.NoValues, new Reason(ReasonCode.ParameterInvalid, parameter.Name, value));
                    }

                    resolved[parameter.Name] = choice;
                    break;

                // Example: "a\r\n\n b " splits into "a" and "b", since trimming also removes the
                // carriage return, and is stored as "a\nb".
                case TweakParameterKind.List:
                    //Une valeur par ligne, vides écartées, ordre conservé.
                    var items = value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (items.Length == 0)
                    {
                        return (PlanOptions.NoValues, new Reason(ReasonCode.ParameterRequired, parameter.Name));
                    }

                    resolved[parameter.Name] = string.Join('\n', items);
                    break;
            }
        }

        return (resolved, null);
    }

    private static string? DefaultValue(TweakParameter parameter, SystemProfile profile)
    {
        // Only the "gameLibraries" source has a default, and only when the snapshot lists at least
        // one library; otherwise the result is null.
        if (parameter.DefaultSource == "gameLibraries" && profile.Hardware?.GameLibraries is { Count: > 0 } libraries)
        {
            // Paths are deduplicated case-insensitively, keeping the first spelling, and joined
            // one per line so the List rule parses them back.
            return string.Join('\n', libraries.Select(l => l.Path).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        return null;
    }
}
