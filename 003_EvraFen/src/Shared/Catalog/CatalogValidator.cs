/*
 * Validates tuning-catalog JSON in two passes. ValidateFile parses one file's text and checks each
 * tweak entry's properties, conditions, parameters and actions, collecting the accepted tweaks
 * with their references and canonical write targets. ValidateCatalog then runs over all file
 * results to flag duplicate ids, unresolved references and targets written by more than one tweak,
 * so it depends on ValidateFile having run for every file first. Every check reports into a
 * caller-owned diagnostic collection through a per-file Context, which tags each entry with the
 * file and the span of the offending node. Each action kind builds a target string and a
 * GuardRequest, and GuardrailRules.Evaluate judges that request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EvraFen.Shared.Guardrails;
using EvraFen.Shared.Json;

namespace EvraFen.Shared.Catalog;

/// <summary>Structural validation of catalog files (§8.3, §32): JSON shape, schema rules, registered
/// actions, guardrails D2-D6 applied to every guarded target, timeless rules (§10.3), the
/// cross-tweak rules and the per-file link (R6, R15).</summary>
internal static class CatalogValidator
{
    /// <summary>
    /// Ids need at least two dot-separated segments. The first segment allows only lowercase
    /// letters and digits; later segments also allow hyphens. 'gpu.hags.on' and 'net.tcp-fast'
    /// match, while 'gpu' (no dot), 'Gpu.x' (uppercase) and 'gpu-x.y' (hyphen in the first segment)
    /// do not.
    /// </summary>
    private static readonly Regex IdPattern = new(@"^[a-z0-9]+(\.[a-z0-9-]+)+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// GUIDs are accepted only in bare 8-4-4-4-12 hex form, in either case and without braces.
    /// GetGuid then lowercases them so that targets built from them compare consistently.
    /// </summary>
    private static readonly Regex GuidPattern = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Service names are 1 to 80 characters drawn from letters, digits, underscore, dot and hyphen,
    /// so spaces and backslashes are refused.
    /// </summary>
    private static readonly Regex ServiceNamePattern = new(@"^[A-Za-z0-9_.\-]{1,80}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches zero or more pairs of hex digits. An odd digit count fails, while the empty string
    /// passes and yields an empty BINARY value.
    /// </summary>
    private static readonly Regex HexPattern = new(@"^([0-9a-fA-F]{2})*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Twelve uppercase letters or digits, optionally followed by two more, giving 12 or 14
    /// characters; lowercase ids and 13-character ids fail.
    /// </summary>
    private static readonly Regex StoreProductIdPattern = new("^[0-9A-Z]{12}([0-9A-Z]{2})?$", RegexOptions.CultureInvariant);

    /// <summary>Validates one already-parsed file. The returned <see cref="CatalogFileResult"/>
    /// contains the accepted tweaks; <paramref name="diagnostics"/> is the full diagnostic bag.</summary>
    public static CatalogFileResult ValidateFile(string file, string text, ICollection<CatalogDiagnostic> diagnostics)
    {
        // The result is returned even on fatal errors, so callers always get one entry per file;
        // in that case it simply holds no tweaks.
        var result = new CatalogFileResult(file);
        var ctx = new Context(file, diagnostics);

        JsonNode root;
        try
        {
            root = MiniJsonParser.Parse(text);
        }
        catch (JsonParseException error)
        {
            // A syntax error stops all further checks for this file. It becomes a single
            // JsonSyntax diagnostic at the parser's reported position, with length 1.
            diagnostics.Add(new CatalogDiagnostic(CatalogDiagnosticCode.JsonSyntax, file, error.Position, 1, error.Message));
            return result;
        }

        if (root is not JsonObject obj)
        {
            // Root stays unset here, which distinguishes an unusable file from one whose root
            // object was read.
            ctx.Schema(root, "The catalog file must contain a JSON object with a 'tweaks' array.");
            return result;
        }

        result.Root = obj;
        // Unknown root properties are reported but do not stop validation of the tweaks.
        ctx.CheckUnknown(obj, CatalogSchema.RootProperties, "catalog file");

        var tweaksNode = obj.Get("tweaks");
        if (tweaksNode is not JsonArray tweaksArray)
        {
            // When 'tweaks' is absent, the error is anchored on the whole root object; otherwise
            // it is anchored on the wrong-typed node.
            ctx.Schema(tweaksNode ?? (JsonNode)obj, "The 'tweaks' property is required and must be an array.");
            return result;
        }

        foreach (var item in tweaksArray.Items)
        {
            // ValidateTweak returns null only when the entry is not an object or its id is not a
            // string. Its other problems are reported but do not reject it, so a tweak with schema
            // errors but a string id is still added and takes part in the cross-file checks.
            var tweak = ValidateTweak(ctx, item);
            if (tweak is not null)
                result.Tweaks.Add(tweak);
        }

        return result;
    }

    /// <summary>Cross-tweak rules over the whole catalog: unique ids across files, resolvable
    /// references (R9), and the catalog-wide target conflict rule (§32, R6).</summary>
    public static void ValidateCatalog(IReadOnlyList<CatalogFileResult> files, ICollection<CatalogDiagnostic> diagnostics)
    {
        // In the first pass, the first tweak seen with a given id, in file order, owns it. Later
        // ones are reported as duplicates naming the owner's file. Ids compare ordinally.
        var byId = new Dictionary<string, CatalogTweakNode>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            foreach (var tweak in file.Tweaks)
            {
                if (byId.TryGetValue(tweak.Id, out var existing))
                {
                    diagnostics.Add(new CatalogDiagnostic(CatalogDiagnosticCode.DuplicateId, tweak.File, tweak.IdNode.Start, tweak.IdNode.Length,
                        $"Duplicate tweak id '{tweak.Id}' (first defined in {existing.File})."));
                    // Duplicates stay out of byId but remain in file.Tweaks, so the second pass
                    // below still checks their references and targets.
                    continue;
                }

                byId.Add(tweak.Id, tweak);
            }
        }

        // Maps each canonical target to the first tweak that wrote it. Targets arrive already
        // lowercased from ValidateAction; the case-insensitive comparer matches that.
        var owners = new Dictionary<string, CatalogTweakNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            foreach (var tweak in file.Tweaks)
            {
                foreach (var reference in tweak.References)
                {
                    // References come from 'requiresTweak' and 'conflictsWith' in both condition
                    // objects. Each must name an id present in byId, which may be defined in any
                    // file.
                    if (!byId.ContainsKey(reference.Key))
                        diagnostics.Add(new CatalogDiagnostic(CatalogDiagnosticCode.UnknownReference, tweak.File, reference.Value.Start, reference.Value.Length,
                            $"Unknown tweak id '{reference.Key}'."));
                }

                foreach (var target in tweak.Targets)
                {
                    if (!owners.TryGetValue(target.Canonical, out var owner))
                    {
                        owners.Add(target.Canonical, tweak);
                        continue;
                    }

                    // A tweak whose own actions hit one target twice is always reported, whether
                    // or not it has an exclusive group.
                    if (ReferenceEquals(owner, tweak))
                    {
                        diagnostics.Add(new CatalogDiagnostic(CatalogDiagnosticCode.TargetConflict, tweak.File, target.Node.Start, target.Node.Length,
                            $"The same target is written twice by '{tweak.Id}': {target.Canonical}"));
                        continue;
                    }

                    // Sharing a target is allowed only when the first owner has a group and the
                    // later tweak has the same one, compared ordinally. Each later writer is
                    // compared only with the first owner. With A (group g), B (group g) and C (no
                    // group) on one target, B passes and C is reported against A.
                    var exclusive = owner.ExclusiveGroup is not null
                                    && string.Equals(owner.ExclusiveGroup, tweak.ExclusiveGroup, StringComparison.Ordinal);
                    if (!exclusive)
                    {
                        diagnostics.Add(new CatalogDiagnostic(CatalogDiagnosticCode.TargetConflict, tweak.File, target.Node.Start, target.Node.Length,
                            $"Target {target.Canonical} is already written by '{owner.Id}'. Two tweaks may share a target only inside the same exclusiveGroup."));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks one tweak entry field by field, reporting every problem rather than stopping at the
    /// first. It builds a CatalogTweakNode only when 'id' is a string, and that node collects the
    /// references found in conditions and the targets produced by actions. Without a string id the
    /// entry is still fully checked, but nothing is collected and null is returned.
    /// </summary>
    private static CatalogTweakNode? ValidateTweak(Context ctx, JsonNode node)
    {
        if (node is not JsonObject obj)
        {
            ctx.Schema(node, "Each tweak must be a JSON object.");
            return null;
        }

        ctx.CheckUnknown(obj, CatalogSchema.TweakProperties, "tweak");

        // GetString already reports a missing or non-string id, so the pattern check runs only on
        // a real string.
        var id = ctx.GetString(obj, "id", required: true);
        var idNode = obj.Get("id");
        if (id is not null && !IdPattern.IsMatch(id))
            ctx.Schema(idNode, $"Invalid tweak id '{id}': expected lowercase segments separated by dots, e.g. 'gpu.hags.on'.");

        foreach (var key in new[] { "name", "what", "why", "tradeoff" })
        {
            var value = ctx.GetString(obj, key, required: true);
            // Whitespace-only text counts as empty. A missing key was already reported by
            // GetString.
            if (value is not null && value.Trim().Length == 0)
                ctx.Schema(obj.Get(key), $"'{key}' must not be empty.");

            // Only 'what' carries a length cap. The limit is 300 characters, measured as string
            // length, so 301 characters fails.
            if (key == "what" && value is { Length: > 300 })
                ctx.Schema(obj.Get(key), $"'what' must be at most {300.ToString(CultureInfo.InvariantCulture)} characters.");
        }

        var category = ctx.GetEnum(obj, "category", CatalogSchema.Categories, required: true);

        // Detox carries a declared severity, Debloat a declared level, every other category none (§32.3 AJ).
        var severity = ctx.GetEnum(obj, "severity", CatalogSchema.Severities, required: false);
        // The missing-severity rule fires only when the property is absent. An invalid value was
        // already reported by GetEnum, which returned null, so testing the raw property avoids a
        // second diagnostic.
        if (category == "Detox" && severity is null && obj.Get("severity") is null)
            ctx.Report(CatalogDiagnosticCode.Rule, obj.Get("category"), "A Detox entry must declare its \"severity\" (Security, Harmful, Contextual or Useless).");
        else if (category is not null && category != "Detox" && obj.Get("severity") is not null)
            ctx.Report(CatalogDiagnosticCode.Rule, obj.Get("severity"), "Only Detox entries declare a \"severity\".");

        var debloatLevel = ctx.GetEnum(obj, "debloatLevel", CatalogSchema.DebloatLevels, required: false);
        // Follows the same pattern as severity: a missing level is reported on 'category', and a
        // stray level is reported on the level itself.
        if (category == "Debloat" && debloatLevel is null && obj.Get("debloatLevel") is null)
            ctx.Report(CatalogDiagnosticCode.Rule, obj.Get("category"), "A Debloat entry must declare its \"debloatLevel\" (Light, Recommended or Full).");
        else if (category is not null && category != "Debloat" && obj.Get("debloatLevel") is not null)
            ctx.Report(CatalogDiagnosticCode.Rule, obj.Get("debloatLevel"), "Only Debloat entries declare a \"debloatLevel\".");

        // These enums are required, but their values are not used later, so only their diagnostics
        // matter.
        ctx.GetEnum(obj, "tier", CatalogSchema.Tiers, required: true);
        ctx.GetEnum(obj, "evidence", CatalogSchema.Evidences, required: true);
        ctx.GetEnum(obj, "impact", CatalogSchema.Impacts, required: true);
        var status = ctx.GetEnum(obj, "status", CatalogSchema.Statuses, required: true);
        ctx.GetEnum(obj, "activation", CatalogSchema.Activations, required: true);

        // auto is null when 'autoProfile' is absent or not a boolean. The Uncertain rule below
        // tests auto != false, so only an explicit false satisfies it.
        var auto = ctx.GetBool(obj, "autoProfile", required: false);
        var exclusiveGroup = ctx.GetString(obj, "exclusiveGroup", required: false);
        // 'order' is optional and must be an integer from -1000 to 1000 inclusive.
        ctx.GetInteger(obj, "order", -1000, 1000, required: false);
        ctx.GetString(obj, "notes", required: false);
        ctx.GetEnum(obj, "benchMeasure", CatalogSchema.BenchMeasures, required: false);

        // Timeless rules (§10.3): Uncertain may never enter an automatic profile.
        if (status == "Uncertain" && auto != false)
            ctx.Report(CatalogDiagnosticCode.Rule, obj.Get("status"), "A tweak with status 'Uncertain' must declare \"autoProfile\": false.");

        ValidateSources(ctx, obj);

        CatalogTweakNode? typed = null;
        // The node is built before conditions and actions are checked so that those steps can
        // append references and targets to it. With a null id they receive null and collect
        // nothing.
        if (id is not null)
            typed = new CatalogTweakNode(ctx.File, id, obj, idNode!) { ExclusiveGroup = exclusiveGroup };

        if (obj.Get("conditions") is { } conditions)
            ValidateConditions(ctx, conditions, typed);

        // 'autoProfileConditions' use the same schema as 'conditions', and their tweak references
        // are also collected for resolution.
        if (obj.Get("autoProfileConditions") is { } profileConditions)
            ValidateConditions(ctx, profileConditions, typed);

        // Parameters are read before actions because $param: references in actions are resolved
        // against the name-to-kind map returned here.
        var parameterKinds = ValidateParameters(ctx, obj);

        if (obj.Get("guided") is { } guided)
            ValidateGuided(ctx, guided);

        // The 'is var' pattern always matches, so actions holds the node or null in every branch.
        // With 'guided' present, 'actions' may be absent or an empty array, and a non-empty array
        // or a non-array is reported. Without 'guided', 'actions' must be a non-empty array.
        if (obj.Get("actions") is var actions && obj.Get("guided") is not null)
        {
            // A guided tweak declares no actions (§17.5, §6.15).
            if (actions is JsonArray nonEmpty && nonEmpty.Items.Count > 0)
                ctx.Schema(actions, "A guided tweak must not declare actions.");
            else if (actions is not null && actions is not JsonArray)
                ctx.Schema(actions, "'actions' must be an array.");
        }
        else if (actions is not JsonArray list || list.Items.Count == 0)
        {
            // When 'actions' is absent, the diagnostic anchors on the tweak object.
            ctx.Schema(actions ?? (JsonNode)obj, "'actions' is required and must be a non-empty array (or declare 'guided').");
        }
        else
        {
            // Each action is validated even if an earlier one failed. An action's target is added
            // only when the action yields one and the tweak has an id.
            foreach (var item in list.Items)
            {
                // Bcd and AgentLogonTask actions are bound to their categories (§15, §16, A5).
                if (category != "Detox" && item is JsonObject disable && disable.Get("kind") is JsonString { Value: "Bcd" })
                    ctx.Report(CatalogDiagnosticCode.Rule, item, "A Bcd action is only allowed in the Detox category (deletion only, D6).");

                // Like the Bcd rule above, this reads 'kind' straight from the object, so it
                // applies whatever the rest of the action looks like. A null category, from a
                // missing or invalid value, also counts as a mismatch and is reported.
                if (category != "Session" && item is JsonObject logon && logon.Get("kind") is JsonString { Value: "AgentLogonTask" })
                    ctx.Report(CatalogDiagnosticCode.Rule, item, "An AgentLogonTask action is only allowed in the Session category (§13).");

                var target = ValidateAction(ctx, item, parameterKinds);
                if (target is not null && typed is not null)
                    typed.Targets.Add(target);
            }
        }

        return typed;
    }

    /// <summary>The parameter schema of one tweak: names and kinds of the choices an action may
    /// reference through <c>$param:</c> (picker wiring). Returns name to kind.</summary>
    private static Dictionary<string, string> ValidateParameters(Context ctx, JsonObject tweak)
    {
        // Keys are ordinal, so parameter names are case-sensitive and '$param:Items' does not find
        // 'items'. An absent 'parameters' yields an empty map, which makes every $param: reference
        // unknown.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (tweak.Get("parameters") is not { } node)
            return parameters;

        if (node is not JsonArray array)
        {
            ctx.Schema(node, "'parameters' must be an array.");
            return parameters;
        }

        foreach (var item in array.Items)
        {
            if (item is not JsonObject obj)
            {
                ctx.Schema(item, "Each parameter must be an object.");
                continue;
            }

            ctx.CheckUnknown(obj, new[] { "name", "kind", "choices", "default" }, "parameter");

            var name = ctx.GetString(obj, "name", required: true);
            var kind = ctx.GetEnum(obj, "kind", CatalogSchema.ParameterKinds, required: true);
            // 'default' is checked against a fixed value set, not against this parameter's own
            // choices.
            ctx.GetEnum(obj, "default", CatalogSchema.ParameterDefaults, required: false);

            var choices = obj.Get("choices");
            // For kind Choice, a missing, non-array or empty 'choices' is one error and nothing
            // more is checked. Otherwise, whatever the kind, each item of a 'choices' array is
            // checked to be a string.
            if (kind == "Choice" && (choices is not JsonArray options || options.Items.Count == 0))
            {
                ctx.Schema(choices ?? (JsonNode)obj, "A Choice parameter needs a non-empty 'choices' array.");
            }
            else if (choices is JsonArray stray)
            {
                foreach (var valueItem in stray.Items)
                {
                    if (valueItem is not JsonString)
                        ctx.Schema(valueItem, "Choices must be strings.");
                }
            }

            // Only parameters with both a string name and a valid kind enter the map, and the
            // first declaration of a name wins. A later duplicate is ignored, and references
            // resolve to the first one's kind.
            if (name is not null && kind is not null && !parameters.ContainsKey(name))
                parameters.Add(name, kind);
        }

        return parameters;
    }

    /// <summary>
    /// A guided tweak points at a settings page. 'uri' must start with the case-sensitive prefix
    /// 'ms-settings:', 'steps' must hold non-blank text, and 'detector' is an optional enum.
    /// </summary>
    private static void ValidateGuided(Context ctx, JsonNode node)
    {
        if (node is not JsonObject obj)
        {
            ctx.Schema(node, "'guided' must be an object.");
            return;
        }

        ctx.CheckUnknown(obj, new[] { "uri", "steps", "detector" }, "guided");

        var uri = ctx.GetString(obj, "uri", required: true);
        if (uri is not null && !uri.StartsWith("ms-settings:", StringComparison.Ordinal))
            ctx.Schema(obj.Get("uri"), "'uri' must be an ms-settings: page.");

        var steps = ctx.GetString(obj, "steps", required: true);
        if (steps is not null && steps.Trim().Length == 0)
            ctx.Schema(obj.Get("steps"), "'steps' must not be empty.");

        ctx.GetEnum(obj, "detector", CatalogSchema.GuidedDetectors, required: false);
    }

    /// <summary>Resolves an action string field that must be a <c>$param:&lt;name&gt;</c> reference:
    /// the parameter must be declared and of kind <paramref name="expectedKind"/> (picker wiring).</summary>
    private static void ValidateParameterReference(Context ctx, JsonObject action, string property,
        string expectedKind, Dictionary<string, string> parameters)
    {
        // The property is required, and a missing or non-string value was already reported by
        // GetString. With parameters {items: List} and expected kind List, '$param:items' passes,
        // '$param:item' is unknown, and 'items' without the prefix is rejected.
        var value = ctx.GetString(action, property, required: true);
        if (value is null)
            return;

        const string marker = "$param:";
        if (!value.StartsWith(marker, StringComparison.Ordinal))
        {
            ctx.Schema(action.Get(property), $"'{property}' must reference a tweak parameter: \"{marker}<name>\".");
            return;
        }

        // The name is the rest of the string, untrimmed, so '$param: items' looks up ' items'.
        var parameterName = value[marker.Length..];
        if (!parameters.TryGetValue(parameterName, out var kind))
        {
            ctx.Schema(action.Get(property), $"Unknown parameter '{parameterName}'.");
            return;
        }

        if (kind != expectedKind)
            ctx.Schema(action.Get(property), $"Parameter '{parameterName}' must be of kind {expectedKind}.");
    }

    private static void ValidateSources(Context ctx, JsonObject obj)
    {
        // An absent, non-array or empty 'sources' is a single error. It is anchored on the node
        // when present and on the tweak object otherwise.
        if (obj.Get("sources") is not JsonArray list || list.Items.Count == 0)
        {
            ctx.Schema(obj.Get("sources") ?? (JsonNode)obj, "'sources' is required and must list at least one source.");
            return;
        }

        foreach (var item in list.Items)
        {
            // Non-strings, empty strings and whitespace-only strings are each reported
            // individually.
            if (item is not JsonString { Value.Length: > 0 } source || source.Value.Trim().Length == 0)
                ctx.Schema(item, "Each source must be a non-empty string.");
        }
    }

    /// <summary>
    /// Shared by 'conditions' and 'autoProfileConditions', so the error text names 'conditions' for
    /// both. The tweak argument is null when the id is unusable; references are then still
    /// type-checked but not collected.
    /// </summary>
    private static void ValidateConditions(Context ctx, JsonNode node, CatalogTweakNode? tweak)
    {
        if (node is not JsonObject obj)
        {
            ctx.Schema(node, "'conditions' must be an object.");
            return;
        }

        ctx.CheckUnknown(obj, CatalogSchema.ConditionProperties, "conditions");

        // Each build bound must lie between 10240 and 99999. The order check runs only when both
        // bounds passed, so minBuild 22000 with maxBuild 19041 is reported on maxBuild, while an
        // out-of-range bound skips the order check.
        var min = ctx.GetInteger(obj, "minBuild", 10240, 99999, required: false);
        var max = ctx.GetInteger(obj, "maxBuild", 10240, 99999, required: false);
        if (min is not null && max is not null && min > max)
            ctx.Schema(obj.Get("maxBuild"), "'maxBuild' must be greater than or equal to 'minBuild'.");

        ctx.GetEnumArray(obj, "os", CatalogSchema.OsValues);
        ctx.GetEnumArray(obj, "formFactor", CatalogSchema.FormFactors);
        ctx.GetEnumArray(obj, "cpuClass", CatalogSchema.CpuClasses);
        ctx.GetEnumArray(obj, "gpuVendor", CatalogSchema.GpuVendors);

        // Each listed flag, when present, must be a JSON boolean; combinations of flags are not
        // checked.
        foreach (var boolean in new[] { "hasWifi", "hasEthernet", "domainJoined", "modernStandby", "insider",
                                         "thirdPartyAntivirus", "xboxGames", "hybridGpu", "recallInstalled" })
            ctx.GetBool(obj, boolean, required: false);

        // 'minRamGb' must be an integer from 1 to 4096.
        ctx.GetInteger(obj, "minRamGb", 1, 4096, required: false);
        ctx.GetString(obj, "nicKeyword", required: false);

        if (obj.Get("gpuCaps") is { } gpuCaps)
        {
            if (gpuCaps is JsonObject caps)
            {
                ctx.CheckUnknown(caps, CatalogSchema.GpuCapsProperties, "gpuCaps");
                // Every known capability key is read as an optional boolean. Unknown keys were
                // already reported by CheckUnknown just above.
                foreach (var cap in CatalogSchema.GpuCapsProperties)
                    ctx.GetBool(caps, cap, required: false);
            }
            else
            {
                ctx.Schema(gpuCaps, "'gpuCaps' must be an object.");
            }
        }

        foreach (var refs in new[] { "requiresTweak", "conflictsWith" })
        {
            if (obj.Get(refs) is not { } refsNode)
                continue;

            if (refsNode is not JsonArray array)
            {
                ctx.Schema(refsNode, $"'{refs}' must be an array of tweak ids.");
                continue;
            }

            foreach (var item in array.Items)
            {
                // Each string is recorded with its node so ValidateCatalog can point an unresolved
                // id at this exact array item. An id listed in both lists, or in both condition
                // objects, is recorded each time.
                if (item is JsonString reference)
                    tweak?.References.Add(new KeyValuePair<string, JsonNode>(reference.Value, item));
                else
                    ctx.Schema(item, "Tweak references must be strings.");
            }
        }
    }

    /// <summary>
    /// Checks one action by kind and returns its lowercased canonical target, or null. Each branch
    /// sets a target string naming the setting it writes and a GuardRequest describing the write,
    /// and GuardrailRules.Evaluate then judges that request. A null target leaves the action out of
    /// the conflict rule, though its diagnostics still stand.
    /// </summary>
    private static CatalogTarget? ValidateAction(Context ctx, JsonNode node, Dictionary<string, string> parameters)
    {
        if (node is not JsonObject obj)
        {
            ctx.Schema(node, "Each action must be a JSON object.");
            return null;
        }

        var kind = ctx.GetEnum(obj, "kind", CatalogSchema.ActionKinds, required: true);
        // A missing or invalid kind was already reported by GetEnum. Nothing else about the action
        // can be checked, so it yields no target.
        if (kind is null)
            return null;

        // 'optional' is accepted on every kind, and each branch's CheckUnknown list includes it.
        ctx.GetBool(obj, "optional", required: false);

        GuardRequest? guard = null;
        string? target = null;
        switch (kind)
        {
            case "RegistryValue":
                ValidateRegistryValue(ctx, obj, out target, out guard);
                break;

            case "RegistryListToken":
                ValidateRegistryListToken(ctx, obj, out target, out guard);
                break;

            case "SystemParameters":
                ValidateSystemParameters(ctx, obj, out target, out guard);
                break;

            case "ServiceStartup":
                ValidateServiceStartup(ctx, obj, out target, out guard);
                break;

            case "PowerScheme":
                ValidatePowerScheme(ctx, obj, out target, out guard);
                break;

            case "PowerSetting":
                ValidatePowerSetting(ctx, obj, out target, out guard);
                break;

            case "ScheduledTask":
                ValidateScheduledTask(ctx, obj, out target, out guard);
                break;

            case "SystemParametersFlags":
                ValidateSystemParametersFlags(ctx, obj, out target, out guard);
                break;

            case "DisplayRefreshMax":
                // No fields.
                ctx.CheckUnknown(obj, new[] { "kind", "optional" }, "DisplayRefreshMax action");
                // The whole display state is one target, so any two tweaks with this action
                // conflict unless they share an exclusive group.
                target = "display:all";
                guard = new GuardRequest(GuardTargetKind.Display, "all");
                break;

            case "NetAdapterProperty":
                ValidateNetAdapterProperty(ctx, obj, out target, out guard);
                break;

            case "DnsServers":
                ctx.CheckUnknown(obj, new[] { "kind", "provider", "optional" }, "DnsServers action");
                // The provider must come from a Choice parameter. Every DnsServers action shares
                // the same target.
                ValidateParameterReference(ctx, obj, "provider", "Choice", parameters);
                target = "dns:active";
                guard = new GuardRequest(GuardTargetKind.Dns, "active");
                break;

            case "StartupItems":
                ctx.CheckUnknown(obj, new[] { "kind", "items", "optional" }, "StartupItems action");
                // StartupItems and SearchExclusions take their item lists from List parameters,
                // and each of these kinds has a single fixed target.
                ValidateParameterReference(ctx, obj, "items", "List", parameters);
                target = "startup:items";
                guard = new GuardRequest(GuardTargetKind.Startup, "items");
                break;

            case "SearchExclusions":
                ctx.CheckUnknown(obj, new[] { "kind", "folders", "optional" }, "SearchExclusions action");
                ValidateParameterReference(ctx, obj, "folders", "List", parameters);
                target = "search:exclusions";
                guard = new GuardRequest(GuardTargetKind.SearchIndex, "exclusions");
                break;

            case "IfeoPerfOptions":
                ctx.CheckUnknown(obj, new[] { "kind", "executables", "priority", "optional" }, "IfeoPerfOptions action");
                ValidateParameterReference(ctx, obj, "executables", "List", parameters);
                ValidateParameterReference(ctx, obj, "priority", "Choice", parameters);
                target = "ifeo:perfoptions";
                // The guard request is a fixed HKLM write of CpuPriorityClass under a PerfOptions
                // key. It is independent of the executables and priority parameters, so every
                // IfeoPerfOptions action gets the same guardrail verdict.
                guard = new GuardRequest(GuardTargetKind.Registry, "CpuPriorityClass")
                    { Root = "HKLM", Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\game.exe\PerfOptions", Value = "3" };
                break;

            case "GpuPreference":
                ctx.CheckUnknown(obj, new[] { "kind", "executables", "optional" }, "GpuPreference action");
                ValidateParameterReference(ctx, obj, "executables", "List", parameters);
                target = "gpupref:usergpupreferences";
                // As with IfeoPerfOptions, the request is fixed: an HKCU write under
                // UserGpuPreferences, whatever executables the parameter holds.
                guard = new GuardRequest(GuardTargetKind.Registry, "C:\\Games\\game.exe")
                    { Root = "HKCU", Path = @"Software\Microsoft\DirectX\UserGpuPreferences", Value = "GpuPreference=2" };
                break;

            case "QosDscp":
                ctx.CheckUnknown(obj, new[] { "kind", "executables", "dscp", "optional" }, "QosDscp action");
                ValidateParameterReference(ctx, obj, "executables", "List", parameters);
                // dscp is required and must be 0 to 63. When it is invalid, the guard request
                // carries a null Value rather than skipping the guard.
                var dscp = ctx.GetInteger(obj, "dscp", 0, 63, required: true);
                target = "qos:policies";
                guard = new GuardRequest(GuardTargetKind.QosPolicy, "EVRAFEN - game.exe")
                    { Value = dscp?.ToString(CultureInfo.InvariantCulture) };
                break;

            case "MemoryCompression":
                ctx.CheckUnknown(obj, new[] { "kind", "enabled", "optional" }, "MemoryCompression action");
                // 'enabled' is required, but its value enters neither the target nor the guard
                // request, so enabling and disabling compression map to the same target.
                ctx.GetBool(obj, "enabled", required: true);
                target = "mmagent:memorycompression";
                guard = new GuardRequest(GuardTargetKind.MemoryAgent, "MemoryCompression");
                break;

            case "AgentLogonTask":
                // The logon task that starts the agent (§13).
                ctx.CheckUnknown(obj, new[] { "kind", "optional" }, "AgentLogonTask action");
                // The target and guard request are fixed; this action has no fields beyond kind
                // and optional.
                target = @"agenttask:\EVRAFEN Agent";
                guard = new GuardRequest(GuardTargetKind.AgentTask, @"\EVRAFEN Agent")
                    { Value = @"C:\Program Files\SeldeVia\EvraFen\EvraFen.exe" };
                break;

            case "AppxPackage":
                // Provisioned-app removal, matched by package family.
                ctx.CheckUnknown(obj, new[] { "kind", "family", "productId", "optional" }, "AppxPackage action");
                var family = ctx.GetString(obj, "family", required: true);
                // The family check below requires an underscore after at least one character and
                // no backslash. 'App_pub' passes, while '_pub' (underscore at index 0) and 'App'
                // (no underscore) fail.
                var productId = ctx.GetString(obj, "productId", required: true);

                // Catalog-time validation (§32 AF): "family" is "PackageName_PublisherId", and the
                // Store product id (uppercase letters and digits) has 12 or 14 characters.
                if (family is not null && (family.IndexOf('_') <= 0 || family.IndexOf('\\') >= 0))
                    ctx.Schema(obj.Get("family"), "'family' must be a package family name with its publisher id, e.g. Microsoft.BingNews_8wekyb3d8bbwe.");

                // 'ABCDEFGHIJKL' (12 characters) and 'ABCDEFGHIJKLMN' (14 characters) pass; 13 or
                // 15 characters fail.
                if (productId is not null && !StoreProductIdPattern.IsMatch(productId))
                    ctx.Schema(obj.Get("productId"), "'productId' must be a Microsoft Store product id (12 or 14 uppercase letters and digits).");

                // Only a missing or non-string family stops here. A family that failed the format
                // check above still yields a target and a guard request.
                if (family is null)
                    return null;

                // Lowercasing makes family names that differ only in case collide as one target.
                // IsDelete marks the request as a removal.
                target = $"appx:{family.ToLowerInvariant()}";
                guard = new GuardRequest(GuardTargetKind.Appx, family) { IsDelete = true };
                break;

            case "Bcd":
                ctx.CheckUnknown(obj, new[] { "kind", "element", "when", "optional" }, "Bcd action");
                var element = ctx.GetString(obj, "element", required: true);
                // Only a missing element ends the branch. 'when' values are then checked to be
                // strings, but their content is not parsed here.
                if (element is null)
                    return null;

                // Values are strings: "true"/"false" or a decimal integer (§32 AF, §15, D6).
                if (obj.Get("when") is { } idle)
                {
                    if (idle is not JsonArray values || values.Items.Count == 0)
                        ctx.Schema(idle, "'when' must be a non-empty array of values (\"true\", \"false\" or a decimal integer).");
                    else
                    {
                        foreach (var value in values.Items)
                        {
                            if (value is not JsonString)
                                ctx.Schema(value, "BCD 'when' values are strings: \"true\", \"false\" or a decimal integer.");
                        }
                    }
                }

                // Doubled braces in the interpolated string produce literal braces, so element
                // 'Foo' gives 'bcd:{current}/foo'.
                target = $"bcd:{{current}}/{element.ToLowerInvariant()}";
                guard = new GuardRequest(GuardTargetKind.Bcd, element) { IsDelete = true };
                break;

            case "DeviceInterrupt":
                ctx.CheckUnknown(obj, new[] { "kind", "device", "optional" }, "DeviceInterrupt action");
                // device must be one of the schema's device kinds, and the target is per kind:
                // kind X gives 'dev:x/msisupported' after lowercasing.
                var device = ctx.GetEnum(obj, "device", CatalogSchema.DeviceKinds, required: true);
                if (device is null)
                    return null;

                target = $"dev:{device}/msisupported";
                // The guard request is a fixed HKLM MSISupported write with value 1 under a
                // constant PCI device-parameters path, not a path resolved from the device kind.
                guard = new GuardRequest(GuardTargetKind.Registry, "MSISupported")
                {
                    Root = "HKLM",
                    Path = @"SYSTEM\CurrentControlSet\Enum\PCI\device\instance\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties",
                    Value = "1",
                };
                break;

            default:
                // Reached only for a kind accepted by CatalogSchema.ActionKinds that has no case
                // above. Such an action yields no target and no guard check.
                return null;
        }

        if (guard is not null)
        {
            // Only actions that produced a request are judged. A refusal becomes a Guardrail
            // diagnostic on the whole action, prefixed with the rule id. It does not remove the
            // target, so conflicts are still reported.
            var verdict = GuardrailRules.Evaluate(guard);
            if (!verdict.Allowed)
                ctx.Report(CatalogDiagnosticCode.Guardrail, obj, $"{verdict.RuleId}: {verdict.Message}");
        }

        // Lowercasing makes all targets compare case-insensitively, so 'reg:HKLM\Software\X!Y'
        // becomes 'reg:hklm\software\x!y'. The action node is kept for diagnostic positions.
        return target is null ? null : new CatalogTarget(target.ToLowerInvariant(), node);
    }

    /// <summary>
    /// clearMask must be nonzero (1 to 0xFFFFFFFF), and skipIfAny must be 0 to 0xFFFFFFFF. The
    /// target uses the same 'spi:' prefix as SystemParameters, so both kinds naming the same SPI
    /// count as one target.
    /// </summary>
    private static void ValidateSystemParametersFlags(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "spi", "clearMask", "skipIfAny", "optional" }, "SystemParametersFlags action");
        var spi = ctx.GetEnum(obj, "spi", CatalogSchema.SpiFlags, required: true);
        var clearMask = ctx.GetInteger(obj, "clearMask", 1, 0xFFFFFFFFL, required: true);
        ctx.GetInteger(obj, "skipIfAny", 0, 0xFFFFFFFFL, required: false);

        if (spi is null || clearMask is null)
            return;

        target = $"spi:{spi}";
        guard = new GuardRequest(GuardTargetKind.SystemParameters, spi);
    }

    /// <summary>
    /// 'keyword' must be non-empty and free of backslashes, so it stays a single value name. The
    /// target pairs adapter kind and keyword: kind A with keyword K gives 'nic:a/k'. The guard
    /// request writes that keyword with the given value under a fixed HKLM class key.
    /// </summary>
    private static void ValidateNetAdapterProperty(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "adapterKind", "keyword", "value", "optional" }, "NetAdapterProperty action");
        var adapterKind = ctx.GetEnum(obj, "adapterKind", CatalogSchema.AdapterKinds, required: true);
        var keyword = ctx.GetString(obj, "keyword", required: true);
        if (keyword is not null && (keyword.Length == 0 || keyword.IndexOf('\\') >= 0))
            ctx.Schema(obj.Get("keyword"), "'keyword' must be a single registry value name.");

        var value = ctx.GetString(obj, "value", required: true);
        if (adapterKind is null || keyword is null || value is null)
            return;

        target = $"nic:{adapterKind}/{keyword}";
        guard = new GuardRequest(GuardTargetKind.Registry, keyword)
        {
            Root = "HKLM",
            Path = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}",
            Value = value,
        };
    }

    /// <summary>
    /// Works in two modes. With "delete": true the value is removed and no data fields are allowed.
    /// Otherwise a type and a matching value are required, and the value's canonical text goes into
    /// the guard request. 'accept' and 'when' values are checked by the same data rules.
    /// </summary>
    private static void ValidateRegistryValue(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "hive", "path", "name", "type", "value", "delete", "satisfiedIfAbsent", "accept", "when", "optional" }, "RegistryValue action");
        var hive = ctx.GetEnum(obj, "hive", CatalogSchema.Hives, required: true);
        var path = ValidateRegistryPath(ctx, obj);
        var name = ctx.GetString(obj, "name", required: true);
        // Comparing with true turns an absent or invalid 'delete' into false, so such actions are
        // checked as writes.
        var delete = ctx.GetBool(obj, "delete", required: false) == true;

        string? canonicalValue = null;
        if (delete)
        {
            // A delete action poses no value (§17.1.3 example); a stray one is a schema error.
            foreach (var key in new[] { "type", "value", "accept", "satisfiedIfAbsent" })
            {
                if (obj.Get(key) is not null)
                    ctx.Schema(obj.Get(key), $"'{key}' is not allowed when \"delete\": true.");
            }
        }
        else
        {
            var type = ctx.GetEnum(obj, "type", CatalogSchema.RegistryTypes, required: true);
            // A missing value is reported on the action object. If the type was invalid, the value
            // is not checked and canonicalValue stays null.
            if (obj.Get("value") is not { } raw)
                ctx.Schema(obj, "'value' is required unless \"delete\": true.");
            else if (type is not null)
                canonicalValue = ValidateRegistryData(ctx, type, raw);

            ctx.GetBool(obj, "satisfiedIfAbsent", required: false);
            if (obj.Get("accept") is { } accepted)
            {
                if (accepted is not JsonArray list)
                {
                    ctx.Schema(accepted, "'accept' must be an array of values of the same type.");
                }
                else if (type is not null)
                {
                    // Accepted alternatives are checked against the declared type, and their
                    // canonical text is discarded.
                    foreach (var item in list.Items)
                        ValidateRegistryData(ctx, type, item);
                }
            }
        }

        // Eliminatory extension (§17.1.4): an array of the values to undo.
        if (obj.Get("when") is { } idle)
        {
            if (idle is not JsonArray values || values.Items.Count == 0)
            {
                ctx.Schema(idle, "'when' must be a non-empty array of the values to undo.");
            }
            else
            {
                // The raw 'type' string is used even when it failed the enum check, and
                // ValidateRegistryData then returns null without a further report. Without a type,
                // as in delete mode, each value's type is inferred from its JSON kind: 0 is
                // checked as DWORD, "x" as SZ and ["a"] as MULTI_SZ.
                var declaredType = obj.Get("type") is JsonString typeString ? typeString.Value : null;
                foreach (var value in values.Items)
                    ValidateRegistryData(ctx, declaredType ?? InferRegistryType(value), value);
            }
        }

        // No target is built unless hive, path and name are all valid. An action with any of them
        // invalid therefore skips both the conflict rule and the guard check.
        if (hive is null || path is null || name is null)
            return;

        // Hive HKCU, path Software\A and name B give 'reg:HKCU\Software\A!B', which ValidateAction
        // later lowercases.
        target = $"reg:{hive}\\{path}!{name}";
        guard = new GuardRequest(GuardTargetKind.Registry, name)
        {
            Root = hive,
            Path = path,
            IsDelete = delete,
            Value = canonicalValue,
        };
    }

    /// <summary>
    /// Targets a single token inside a registry value, so separate tokens in one value get separate
    /// targets and do not conflict. Tokens may not contain '=' or ';', values may not contain ';',
    /// and the guard request's value is written as token=value.
    /// </summary>
    private static void ValidateRegistryListToken(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "hive", "path", "name", "token", "value", "remove", "optional" }, "RegistryListToken action");
        var hive = ctx.GetEnum(obj, "hive", CatalogSchema.Hives, required: true);
        var path = ValidateRegistryPath(ctx, obj);
        var name = ctx.GetString(obj, "name", required: true);
        var token = ctx.GetString(obj, "token", required: true);
        if (token is not null && (token.Length == 0 || token.IndexOfAny(new[] { '=', ';' }) >= 0))
            ctx.Schema(obj.Get("token"), "'token' must be non-empty and must not contain '=' or ';'.");

        // With remove, 'value' must be absent and the guard request carries a null Value. IsDelete
        // is false in both modes.
        var remove = ctx.GetBool(obj, "remove", required: false) == true;
        string? value = null;
        if (remove)
        {
            if (obj.Get("value") is not null)
                ctx.Schema(obj.Get("value"), "'value' is not allowed when \"remove\": true.");
        }
        else
        {
            value = ctx.GetString(obj, "value", required: true);
            if (value is not null && value.IndexOf(';') >= 0)
                ctx.Schema(obj.Get("value"), "'value' must not contain ';'.");
        }

        if (hive is null || path is null || name is null || token is null)
            return;

        // Token T on HKCU Software\A and name B gives 'regtoken:HKCU\Software\A!B#T' before
        // lowercasing.
        target = $"regtoken:{hive}\\{path}!{name}#{token}";
        guard = new GuardRequest(GuardTargetKind.Registry, name)
        {
            Root = hive,
            Path = path,
            IsDelete = false,
            Value = remove ? null : $"{token}={value}",
        };
    }

    /// <summary>
    /// The spi name is looked up in CatalogSchema.SpiArity, which gives the exact number of
    /// integers 'value' must hold. Once the name is supported, the target and guard request are set
    /// even if 'value' was rejected, so the action still counts for conflicts.
    /// </summary>
    private static void ValidateSystemParameters(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "spi", "value", "optional" }, "SystemParameters action");
        var spi = ctx.GetString(obj, "spi", required: true);
        if (spi is null)
            return;
        if (!CatalogSchema.SpiArity.TryGetValue(spi, out var expected))
        {
            ctx.Schema(obj.Get("spi"), $"Unsupported SPI '{spi}'. Supported: {string.Join(", ", CatalogSchema.SpiArity.Keys)}.");
            return;
        }

        if (obj.Get("value") is not JsonArray values || values.Items.Count != expected)
        {
            ctx.Schema(obj.Get("value") ?? (JsonNode)obj,
                $"'value' must be an array of {expected.ToString(CultureInfo.InvariantCulture)} integers for {spi}.");
        }
        else
        {
            foreach (var item in values.Items)
            {
                // Each item must be an integer JSON number within the signed 32-bit range:
                // -2147483648 passes and 2147483648 fails.
                if (item is not JsonNumber { IsInteger: true } number
                    || !number.TryGetInt64(out var l) || l < int.MinValue || l > int.MaxValue)
                    ctx.Schema(item, "SPI values must be 32-bit integers.");
            }
        }

        target = $"spi:{spi}";
        guard = new GuardRequest(GuardTargetKind.SystemParameters, spi);
    }

    /// <summary>
    /// The target is the service name alone, so two tweaks setting different start types on one
    /// service conflict. 'delayed': true is valid only with Automatic; an invalid startType is null
    /// here, so it also trips this check.
    /// </summary>
    private static void ValidateServiceStartup(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "service", "startType", "delayed", "optional" }, "ServiceStartup action");
        var service = ctx.GetString(obj, "service", required: true);
        if (service is not null && !ServiceNamePattern.IsMatch(service))
            ctx.Schema(obj.Get("service"), $"Invalid service name '{service}'.");

        var startType = ctx.GetEnum(obj, "startType", CatalogSchema.StartTypes, required: true);
        if (ctx.GetBool(obj, "delayed", required: false) == true && startType != "Automatic")
            ctx.Schema(obj.Get("delayed"), "'delayed' is only valid with startType 'Automatic'.");

        if (service is null || startType is null)
            return;

        target = $"svc:{service}";
        guard = new GuardRequest(GuardTargetKind.Service, service) { Value = startType };
    }

    /// <summary>
    /// 'DuplicateAndActivate' needs a source GUID and a name of 1 to 80 characters, and 'Activate'
    /// needs a scheme GUID. Fields belonging to the other op are reported as unused.
    /// </summary>
    private static void ValidatePowerScheme(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "op", "source", "scheme", "name", "optional" }, "PowerScheme action");
        var op = ctx.GetEnum(obj, "op", CatalogSchema.PowerSchemeOps, required: true);

        if (op == "DuplicateAndActivate")
        {
            ctx.GetGuid(obj, "source", required: true, GuidPattern);
            var name = ctx.GetString(obj, "name", required: true);
            if (name is not null && (name.Trim().Length == 0 || name.Length > 80))
                ctx.Schema(obj.Get("name"), "'name' must be 1 to 80 characters.");

            if (obj.Get("scheme") is not null)
                ctx.Schema(obj.Get("scheme"), "'scheme' is not used by DuplicateAndActivate (use 'source').");
        }
        else if (op == "Activate")
        {
            ctx.GetGuid(obj, "scheme", required: true, GuidPattern);
            foreach (var key in new[] { "source", "name" })
            {
                if (obj.Get(key) is not null)
                    ctx.Schema(obj.Get(key), $"'{key}' is not used by Activate.");
            }
        }

        // A missing or invalid op produces no target. Every valid op shares the single target
        // 'pwrscheme:active', so two tweaks changing the scheme conflict unless they share an
        // exclusive group.
        if (op is null)
            return;

        target = "pwrscheme:active";
        guard = new GuardRequest(GuardTargetKind.PowerScheme, op);
    }

    /// <summary>
    /// 'scheme' is either the literal "Active", compared case-sensitively, or a GUID; subgroup and
    /// setting are GUIDs returned in lowercase. The target identifies one setting on one side of
    /// one scheme: scheme Active, subgroup s, setting t and side A give 'pwr:Active/s/t/A',
    /// lowercased later. The guard request names only the setting GUID.
    /// </summary>
    private static void ValidatePowerSetting(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "scheme", "subgroup", "setting", "side", "value", "optional" }, "PowerSetting action");
        var scheme = ctx.GetString(obj, "scheme", required: true);
        if (scheme is not null && scheme != "Active" && !GuidPattern.IsMatch(scheme))
            ctx.Schema(obj.Get("scheme"), "'scheme' must be \"Active\" or a GUID.");

        var subgroup = ctx.GetGuid(obj, "subgroup", required: true, GuidPattern);
        var setting = ctx.GetGuid(obj, "setting", required: true, GuidPattern);
        var side = ctx.GetEnum(obj, "side", CatalogSchema.PowerSides, required: true);
        // value is required and must be 0 to 0xFFFFFFFF, but it does not enter the target.
        ctx.GetInteger(obj, "value", 0, 0xFFFFFFFFL, required: true);

        if (scheme is null || subgroup is null || setting is null || side is null)
            return;

        target = $"pwr:{scheme}/{subgroup}/{setting}/{side}";
        guard = new GuardRequest(GuardTargetKind.PowerSetting, setting);
    }

    /// <summary>
    /// The path must start with a backslash, not end with one, contain no '..' and have at least
    /// two characters. '\A\B' passes, while '\' and 'A\B' fail. The guard request carries the
    /// enabled state as "true" or "false".
    /// </summary>
    private static void ValidateScheduledTask(Context ctx, JsonObject obj, out string? target, out GuardRequest? guard)
    {
        target = null;
        guard = null;

        ctx.CheckUnknown(obj, new[] { "kind", "path", "enabled", "optional" }, "ScheduledTask action");
        var path = ctx.GetString(obj, "path", required: true);
        if (path is not null && (!path.StartsWith("\\", StringComparison.Ordinal) || path.EndsWith("\\", StringComparison.Ordinal)
                                 || path.IndexOf("..", StringComparison.Ordinal) >= 0 || path.Length < 2))
            ctx.Schema(obj.Get("path"), "'path' must be a full task path such as \\Microsoft\\Windows\\Folder\\Task.");

        var enabled = ctx.GetBool(obj, "enabled", required: true);
        if (path is null || enabled is null)
            return;

        target = $"task:{path}";
        guard = new GuardRequest(GuardTargetKind.ScheduledTask, path) { Value = ((bool)enabled) ? "true" : "false" };
    }

    /// <summary>
    /// Returns the path only if it is relative to the hive. It rejects an empty path, a leading or
    /// trailing backslash, any doubled backslash, anything starting with HKEY in any case, and an
    /// uppercase HK prefix followed by a backslash at index 4, such as 'HKLM\Software'. Because
    /// &amp;&amp; binds tighter than ||, that last test forms one clause. A rejected path returns
    /// null, so the caller builds no target.
    /// </summary>
    private static string? ValidateRegistryPath(Context ctx, JsonObject obj)
    {
        var path = ctx.GetString(obj, "path", required: true);
        if (path is null)
            return null;

        if (path.Length == 0 || path.StartsWith("\\", StringComparison.Ordinal) || path.EndsWith("\\", StringComparison.Ordinal)
            || path.IndexOf("\\\\", StringComparison.Ordinal) >= 0
            || path.StartsWith("HKEY", StringComparison.OrdinalIgnoreCase) || path.StartsWith("HK", StringComparison.Ordinal) && path.IndexOf('\\') == 4)
        {
            ctx.Schema(obj.Get("path"), "'path' must be a key path relative to the hive, without leading or trailing backslash.");
            return null;
        }

        return path;
    }

    /// <summary>Registry data type implied by a value's JSON kind (used by editors, truth table §17.1.2).</summary>
    internal static string InferRegistryType(JsonNode node) => node switch
    {
        JsonNumber => "DWORD",
        JsonArray => "MULTI_SZ",
        _ => "SZ",
    };

    /// <summary>Validates a typed data node and returns its canonical text: decimal for the
    /// numeric types, the item strings separated by line feeds for MULTI_SZ, hex for binary.</summary>
    private static string? ValidateRegistryData(Context ctx, string type, JsonNode value)
    {
        // Each case returns canonical text or reports one diagnostic and returns null. An unknown
        // type returns null silently, leaving the report to the type's own check.
        switch (type)
        {
            case "DWORD":
                // The number must pass TryGetUInt64 and be at most 4294967295, so -1 and
                // 4294967296 are reported; 1 gives "1".
                if (value is JsonNumber dword && dword.TryGetUInt64(out var dw) && dw <= uint.MaxValue)
                    return dw.ToString(CultureInfo.InvariantCulture);

                ctx.Schema(value, "A DWORD value must be an integer between 0 and 4294967295.");
                return null;

            case "QWORD":
                // Any value accepted by TryGetUInt64 is written back in decimal.
                if (value is JsonNumber qword && qword.TryGetUInt64(out var qw))
                    return qw.ToString(CultureInfo.InvariantCulture);

                ctx.Schema(value, "A QWORD value must be a non-negative 64-bit integer.");
                return null;

            case "SZ":
            case "EXPAND_SZ":
                // SZ and EXPAND_SZ keep the string exactly as written, with no expansion.
                if (value is JsonString text)
                    return text.Value;

                ctx.Schema(value, $"A {type} value must be a string.");
                return null;

            case "MULTI_SZ":
                if (value is JsonArray items)
                {
                    var strings = new List<string>();
                    foreach (var item in items.Items)
                    {
                        // The first non-string item ends the check with a single diagnostic, so
                        // later bad items are not reported. ["a","b"] gives a and b joined by a
                        // line feed, and an empty array gives the empty string.
                        if (item is JsonString mulit)
                            strings.Add(mulit.Value);
                        else
                        {
                            ctx.Schema(item, "MULTI_SZ items must be strings.");
                            return null;
                        }
                    }

                    return string.Join("\n", strings);
                }

                ctx.Schema(value, "A MULTI_SZ value must be an array of strings.");
                return null;

            case "BINARY":
                // Hex digits are uppercased, so "0a1b" gives "0A1B"; "abc" fails for its odd
                // length.
                if (value is JsonString hex && HexPattern.IsMatch(hex.Value))
                    return hex.Value.ToUpperInvariant();

                ctx.Schema(value, "A BINARY value must be a hexadecimal string with an even number of digits.");
                return null;

            default:
                return null;
        }
    }

    /// <summary>Per-file working state: diagnostics bag and location.</summary>
    private sealed class Context
    {
        /// <summary>
        /// The caller-owned collection that every Context method adds to; ValidateCatalog later
        /// appends to the same kind of collection.
        /// </summary>
        private readonly ICollection<CatalogDiagnostic> _diagnostics;

        public Context(string file, ICollection<CatalogDiagnostic> diagnostics)
        {
            File = file;
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// Passed to each CatalogTweakNode so that cross-file diagnostics in ValidateCatalog can
        /// name the file.
        /// </summary>
        public string File { get; }

        /// <summary>
        /// Every diagnostic is placed at the node's start and length within this file.
        /// </summary>
        public void Report(CatalogDiagnosticCode code, JsonNode node, string message)
            => _diagnostics.Add(new CatalogDiagnostic(code, File, node.Start, node.Length, message));

        public void Schema(JsonNode node, string message)
            => Report(CatalogDiagnosticCode.Schema, node, message);

        /// <summary>
        /// Reports each property whose name is not in the allowed list, compared case-sensitively.
        /// The diagnostic spans the property name rather than its value.
        /// </summary>
        public void CheckUnknown(JsonObject obj, string[] allowed, string context)
        {
            foreach (var property in obj.Properties)
            {
                if (Array.IndexOf(allowed, property.Name) < 0)
                    _diagnostics.Add(new CatalogDiagnostic(CatalogDiagnosticCode.Schema, File, property.NameStart, property.NameEnd - property.NameStart.Offset,
                        $"Unknown property '{property.Name}' in {context}."));
            }
        }

        /// <summary>
        /// A missing required property is reported on the containing object, since it has no node
        /// of its own. A present value of the wrong JSON kind is reported on that value. Both cases
        /// return null, so callers skip their follow-up checks.
        /// </summary>
        public string? GetString(JsonObject obj, string name, bool required)
        {
            var node = obj.Get(name);
            if (node is null)
            {
                if (required)
                    Schema(obj, $"Missing required property '{name}'.");
                return null;
            }

            if (node is JsonString text)
                return text.Value;

            Schema(node, $"'{name}' must be a string, not a {node.KindName}.");
            return null;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so 'detox' is not 'Detox'. An invalid value is
        /// reported once here and null is returned, which is why callers test the raw property
        /// before reporting it as missing.
        /// </summary>
        public string? GetEnum(JsonObject obj, string name, string[] allowed, bool required)
        {
            var value = GetString(obj, name, required);
            if (value is null)
                return null;

            if (Array.IndexOf(allowed, value) < 0)
            {
                Schema(obj.Get(name), $"Invalid value '{value}' for '{name}'. Allowed: {string.Join(", ", allowed)}.");
                return null;
            }

            return value;
        }

        /// <summary>
        /// Serves optional filter arrays. An absent array means no filter, but a present one must
        /// be non-empty and each item must be an allowed string; every bad item gets its own
        /// diagnostic.
        /// </summary>
        public void GetEnumArray(JsonObject obj, string name, string[] allowed)
        {
            var node = obj.Get(name);
            if (node is null)
                return;

            if (node is not JsonArray array || array.Items.Count == 0)
            {
                Schema(node, $"'{name}' must be a non-empty array.");
                return;
            }

            foreach (var item in array.Items)
            {
                if (item is not JsonString text || Array.IndexOf(allowed, text.Value) < 0)
                    Schema(item, $"Invalid value in '{name}'. Allowed: {string.Join(", ", allowed)}.");
            }
        }

        public bool? GetBool(JsonObject obj, string name, bool required)
        {
            var node = obj.Get(name);
            if (node is null)
            {
                if (required)
                    Schema(obj, $"Missing required property '{name}'.");
                return null;
            }

            // Only the true and false literals count; JSON null, numbers and strings such as
            // "true" are rejected.
            if (node is JsonLiteral literal && (literal.Kind == JsonKind.True || literal.Kind == JsonKind.False))
                return literal.BooleanValue;

            Schema(node, $"'{name}' must be a boolean.");
            return null;
        }

        public long? GetInteger(JsonObject obj, string name, long min, long max, bool required)
        {
            var node = obj.Get(name);
            if (node is null)
            {
                if (required)
                    Schema(obj, $"Missing required property '{name}'.");
                return null;
            }

            // The number must be an integer, fit in Int64 and lie within the inclusive range. A
            // single message covers all these failures and states the bounds.
            if (node is JsonNumber number && number.IsInteger && number.TryGetInt64(out var value) && value >= min && value <= max)
                return value;

            Schema(node, $"'{name}' must be an integer between {min.ToString(CultureInfo.InvariantCulture)} and {max.ToString(CultureInfo.InvariantCulture)}.");
            return null;
        }

        public string? GetGuid(JsonObject obj, string name, bool required, Regex pattern)
        {
            // Reports on the value and returns null when it fails the pattern; otherwise returns
            // the GUID lowercased.
            var value = GetString(obj, name, required);
            if (value is not null && !pattern.IsMatch(value))
            {
                Schema(obj.Get(name), $"'{name}' must be a GUID (xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).");
                return null;
            }

            return value?.ToLowerInvariant();
        }
    }
}
