/*
 * Formats engine results as French plain text on a TextWriter: the read-only audit, the apply
 * plan, the batch report, the revert plan and the revert report. Audit and Plan both end in the
 * shared CatalogTable, which prints one tally line of pertinence kinds and then a block per tweak.
 * Each method only writes to the writer it is given and keeps no state, so the only ordering is
 * the fixed order of sections inside each method. Most sections are skipped when their list is
 * empty, while the summary counts always print. Batch shows recovered interrupted transactions
 * before the batch's own tweaks.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;

namespace EvraFen.Cli;

/// <summary>Rendu texte humain — version CLI, table ASCII pour journal et pipe.</summary>
internal static class Render
{
    /// <summary>
    /// Renders the read-only audit. Windows 10 end-of-support notices go first as a banner, and every
    /// other notice is listed later under the journal section, so each notice is printed exactly
    /// once.
    /// </summary>
    public static void Audit(TextWriter o, AuditReport report)
    {
        o.WriteLine(Text.Header("AUDIT (lecture seule)"));
        o.WriteLine();
        foreach (AuditNotice notice in report.Notices.Where(n => n.Code == AuditNoticeCode.Windows10EndOfSupport))
        {
            o.WriteLine("!! " + Text.Notice(notice));
            o.WriteLine();
        }

        o.WriteLine("SYSTÈME // WINDOWS");
        o.WriteLine("  " + Text.Os(report.Os));
        // A null interactive user SID prints as "aucun" rather than an empty field.
        o.WriteLine($"  session : {(report.Elevated ? "administrateur" : "non élevée")} · " +
                    $"utilisateur interactif : {report.InteractiveUserSid ?? "aucun"}");
        o.WriteLine();

        o.WriteLine("JOURNAL // ÉTAT");
        JournalStatus journal = report.Journal;
        o.WriteLine("  " + journal.Location);
        if (!journal.Exists)
        {
            o.WriteLine("  ● absent : GALROZA n'a encore rien modifié sur cette machine");
        }
        else
        {
            // When the journal exists but has no security information, the protection status
            // prints as "?".
            o.WriteLine($"  ● {Text.Integrity(journal.Integrity)} · {journal.EntryCount} entrées · " +
                        $"protection : {journal.Security?.Status.ToString() ?? "?"}");
        }

        // These counts print even when they are zero, unlike the sections below, which are left
        // out entirely when their lists are empty.
        o.WriteLine($"  tweaks appliqués : {report.Active.Count} · transactions interrompues : {report.Incomplete.Count} · dérives : {report.Drift.Count}");
        o.WriteLine();

        // This filter is the exact complement of the banner filter above. Changing one predicate
        // without the other would drop or duplicate notices.
        List<AuditNotice> journalNotices = report.Notices.Where(n => n.Code != AuditNoticeCode.Windows10EndOfSupport).ToList();
        if (journalNotices.Count > 0)
        {
            o.WriteLine("AVIS // À LIRE");
            foreach (AuditNotice notice in journalNotices)
            {
                o.WriteLine("  ● " + Text.Notice(notice));
            }
            o.WriteLine();
        }

        if (report.Findings.Count > 0)
        {
            o.WriteLine("MACHINE // CONTRÔLES");
            // Findings with the PowerPlanThirdParty code are never printed here. The
            // section header still appears if they are the only findings, because the count check
            // runs before filtering.
            foreach (AuditFinding finding in report.Findings.Where(
                f => f.Code is not FindingCode.PowerPlanThirdParty))
            {
                // Ok gets a dot, Warning a filled bullet, and every other level, Info included, a
                // hollow bullet.
                string mark = finding.Level switch
                {
                    FindingLevel.Ok => "·",
                    FindingLevel.Warning => "●",
                    _ => "○",
                };
                // Left-aligning the level label in an 11-character column lines up the finding
                // texts.
                o.WriteLine($"  {mark} {Text.Level(finding.Level),-11} {Text.Finding(finding)}");
                // The pattern binds as RelatedTweak not null AND (Warning or Info). Ok
                // findings never show the tweak hint.
                if (finding.RelatedTweak is not null
                    && finding.Level is FindingLevel.Warning or FindingLevel.Info)
                {
                    o.WriteLine($"      → tweak : {finding.RelatedTweak}");
                }
            }
            o.WriteLine();
        }

        if (report.Active.Count > 0)
        {
            o.WriteLine("TWEAKS // APPLIQUÉS");
            foreach (TweakInstance instance in report.Active)
            {
                string attente = instance.EffectivePending ? " · activation en attente" : string.Empty;
                // FirstTs is converted to local time before formatting, so the printed date
                // follows the machine's time zone.
                o.WriteLine($"  ● {instance.TweakId} · {instance.FirstTs.LocalDateTime:yyyy-MM-dd HH:mm} · {instance.Status}{attente}");
            }
            o.WriteLine();
        }

        if (report.Drift.Count > 0)
        {
            o.WriteLine("DÉRIVES // DEPUIS L'APPLICATION");
            foreach (DriftItem drift in report.Drift)
            {
                o.WriteLine($"  ● {drift.TweakId} · {Text.Drift(drift.Kind)}");
                o.WriteLine("      " + drift.Target);
                // Original, applied and current values sit side by side, so the reader can see
                // which side moved.
                o.WriteLine($"      origine {drift.Original} · écrit par GALROZA {drift.Applied} · actuel {drift.Current}");
            }
            o.WriteLine();
        }

        // The catalog comes last and uses the same table as Plan, so audit and dry-run output read
        // alike.
        CatalogTable(o, report.Catalog);
    }

    /// <summary>
    /// The mode string becomes the header. The Windows 10 banner depends only on the OS check here,
    /// not on any audit notice.
    /// </summary>
    public static void Plan(TextWriter o, OsInfo os, BatchPlan plan, string mode)
    {
        o.WriteLine(Text.Header(mode));
        o.WriteLine(Text.Os(os));
        if (!os.IsWindows11)
        {
            o.WriteLine("!! " + Text.Windows10Banner);
        }

        o.WriteLine();
        CatalogTable(o, plan);
    }

    public static void Batch(TextWriter o, BatchReport report)
    {
        o.WriteLine();
        // The recovery section prints only when recovery acted, and it comes before the batch's
        // own results.
        if (report.Recovery.DidAnything)
        {
            o.WriteLine("REPRISE // TRANSACTIONS INTERROMPUES");
            foreach (TweakReport r in report.Recovery.Recovered)
            {
                o.WriteLine("  ● " + r.TweakId + " · " + Text.Outcome(r.Outcome));
            }
            o.WriteLine();
        }

        o.WriteLine("RAPPORT // LOT " + report.BatchId);
        RestorePointStatus? restorePoint = report.RestorePoint;
        if (restorePoint is not null)
        {
            o.WriteLine("  " + Text.RestorePoint(restorePoint));
        }

        foreach (TweakReport tweak in report.Tweaks)
        {
            // The outcome is padded to 30 characters here and to 24 in Revert, so the two reports
            // do not share a column width.
            o.WriteLine($"  ● {Text.Outcome(tweak.Outcome),-30} {tweak.TweakId}");
            foreach (ActionReport action in tweak.Actions)
            {
                // "not-confirmed" is swapped for fixed text, null adds nothing, and any other
                // error string is printed as it is.
                string suffix = action.Error switch
                {
                    "not-confirmed" => " · " + Text.NotConfirmed,
                    null => string.Empty,
                    _ => " · " + action.Error,
                };
                // A null After value prints as "?".
                o.WriteLine($"      [{action.Outcome}] {action.Target} : {action.Before} → {action.After ?? "?"}{suffix}");
            }

            if (tweak.NeedsActivation)
            {
                o.WriteLine("      activation : " + Text.Activation(tweak.Activation));
            }
        }
    }

    public static void RevertPlan(TextWriter o, RevertPlan plan, string mode)
    {
        o.WriteLine(Text.Header(mode));
        o.WriteLine();
        // The header promises newest-to-oldest order, but this method prints items in the order
        // plan.Items holds them and does not sort.
        o.WriteLine($"ANNULATION // {plan.Items.Count} TWEAK(S), DU PLUS RÉCENT AU PLUS ANCIEN");
        foreach (var item in plan.Items)
        {
            o.WriteLine("  ● " + item.Definition.Id + " · " + item.Definition.Name);
            foreach (var a in item.Actions)
            {
                o.WriteLine("      " + a.Target);
                o.WriteLine($"        origine {a.Original} · écrit par GALROZA {a.Applied} · actuel {a.Current} → {Text.Prediction(a.Prediction)}");
            }
        }
    }

    public static void Revert(TextWriter o, RevertReport report)
    {
        o.WriteLine();
        o.WriteLine("RAPPORT // ANNULATION " + report.BatchId);
        foreach (var t in report.Tweaks)
        {
            o.WriteLine($"  ● {Text.Outcome(t.Outcome),-24} {t.TweakId}");
            foreach (var a in t.Actions)
            {
                o.WriteLine($"      [{a.Outcome}] {a.Target} : {a.Before} → {a.After ?? "?"}");
            }

            // The activation line appears only for tweaks that were actually reverted and whose
            // activation is not immediate.
            if (t.Outcome == TweakOutcome.Reverted && t.Activation != Activation.Immediate)
            {
                o.WriteLine("      activation : " + Text.Activation(t.Activation));
            }
        }
    }

    /// <summary>Tableau des tweaks : une ligne chacun, le verdict et ses détails en dessous.</summary>
    private static void CatalogTable(TextWriter o, BatchPlan plan)
    {
        // GetValueOrDefault gives 0 for kinds that are absent. For example, 3 Pertinent and 1
        // Blocked tweaks print "3 à appliquer · 0 déjà optimaux · … · 1 bloqués", with every other
        // count at 0.
        var counts = plan.Tweaks.GroupBy(t => t.Kind).ToDictionary(g => g.Key, g => g.Count());
        int n(PertinenceKind k) => counts.GetValueOrDefault(k);

        o.WriteLine($"TWEAKS // {n(PertinenceKind.Pertinent)} à appliquer · {n(PertinenceKind.AlreadyOptimal)} déjà optimaux · " +
                    $"{n(PertinenceKind.AlreadyApplied)} déjà appliqués · {n(PertinenceKind.NotPertinent)} non pertinents · " +
                    $"{n(PertinenceKind.Blocked)} bloqués · {n(PertinenceKind.NeedsParameter)} à choisir · " +
                    $"{n(PertinenceKind.Guided)} étapes manuelles");

        foreach (PlannedTweak pt in plan.Tweaks)
        {
            TweakDefinition def = pt.Definition;
            string mark = pt.Kind == PertinenceKind.Pertinent ? "●" : "○";
            // The status tag appears only for unconfirmed tweaks, and MANUEL is added when the
            // tweak is not in the auto profile. An unconfirmed manual tweak therefore gets " ·
            // STATUS · MANUEL" inside the brackets.
            string status = def.Status != VerificationStatus.Confirmed
                ? " · " + def.Status.ToString().ToUpperInvariant()
                : string.Empty;
            string maintenance = status + (def.AutoProfile ? string.Empty : " · MANUEL");
            o.WriteLine($"  {mark} {Text.Kind(pt.Kind),-14} {def.Id}");
            o.WriteLine($"      {def.Name} [{def.Tier.ToString().ToUpperInvariant()} · {def.Evidence.ToString().ToUpperInvariant()}{maintenance}]");
            // Reason may be null. AlreadyOptimal and AlreadyApplied are left out as carrying no information beyond
            // the kind column.
            if (pt.Reason is { Code: not (ReasonCode.AlreadyOptimal or ReasonCode.AlreadyApplied) })
            {
                o.WriteLine("      → " + Text.Reason(pt.Reason));
            }

            if (pt.Kind == PertinenceKind.NeedsParameter)
            {
                foreach (TweakParameter parameter in def.Parameters)
                {
                    // Choice parameters list their options joined by '|'. Every other kind shows a
                    // placeholder, giving a ready-to-edit --param line.
                    string choices = parameter.Kind == TweakParameterKind.Choice
                        ? string.Join('|', parameter.Choices)
                        : "<élément>";
                    o.WriteLine($"      --param {def.Id}:{parameter.Name}={choices}");
                }
            }

            if (pt.Kind == PertinenceKind.Guided)
            {
                // A Guided tweak with no Guided definition prints nothing beyond its kind and
                // reason.
                GuidedStep? guided = def.Guided;
                if (guided is not null)
                {
                    o.WriteLine("      ouvrir : start " + guided.Uri);
                    o.WriteLine("      à faire : " + guided.Steps);
                }
            }

            // Parameter values print for every kind. Newlines are replaced with ", " so that a
            // multi-line value stays on one line.
            foreach (var (key, value) in pt.Parameters)
            {
                o.WriteLine("      " + key + " = " + value.Replace("\n", ", ", StringComparison.Ordinal));
            }

            if (pt.Kind == PertinenceKind.Pertinent)
            {
                foreach (PlannedAction action in pt.Actions)
                {
                    // Only one note is shown, and the first match wins: an absent target over an
                    // already-satisfied action, and that over an action on the plan this batch
                    // creates.
                    string note = action.TargetAbsent ? " (absent, ignoré)"
                        : action.Satisfied ? " (déjà bon)"
                        : action.OnPendingPlan ? " (dans le plan créé par ce lot)"
                        : string.Empty;
                    o.WriteLine("      " + action.Target);
                    o.WriteLine($"        actuel {action.CurrentText} → prévu {action.DesiredText}{note}");
                }

                // The activation requirement is shown only for tweaks that will be applied.
                if (def.Activation != Activation.Immediate)
                {
                    o.WriteLine("      activation : " + Text.Activation(def.Activation));
                }
            }
        }
    }
}
