using EvraFen.Catalog;
using EvraFen.Core.Model;

namespace EvraFen.Tests;

public class CatalogTests
{
    [Fact]
    public void Embedded_catalog_loads_and_holds_what_the_jobs_need()
    {
        var catalog = TweakCatalog.LoadEmbedded();

        Assert.Equal(TweakIds.All.Order(StringComparer.Ordinal), catalog.All.Select(t => t.Id).Order(StringComparer.Ordinal));
        foreach (var level in Enum.GetValues<DebloatLevel>())
            Assert.Contains(catalog.All, t => t.IsDebloat && t.DebloatLevel == level);
        Assert.IsType<AgentLogonTaskAction>(Assert.Single(catalog.Find(TweakIds.SessionAgent)!.Actions));
        // The profiles draw from auto-profile tweaks outside detox, debloat and session, across every tier.
        foreach (var tier in Enum.GetValues<Tier>())
            Assert.Contains(catalog.All, t => t.AutoProfile && t.Tier == tier && !t.IsDetox && !t.IsDebloat && !t.IsSession);
    }

    [Fact]
    public void A_tweak_that_would_disable_uac_is_refused_with_its_guardrail_diagnostic()
    {
        const string file = """
            { "tweaks": [ { "id": "dtx.sec.uac", "name": "UAC", "category": "Detox", "severity": "Security",
              "tier": "Safe", "evidence": "Documented", "impact": "None", "status": "Confirmed",
              "what": "w", "why": "w", "tradeoff": "t", "activation": "Reboot", "sources": ["s"],
              "actions": [ { "kind": "RegistryValue", "hive": "HKLM",
                "path": "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System",
                "name": "EnableLUA", "type": "DWORD", "value": 0 } ] } ] }
            """;

        var error = Assert.Throws<CatalogLoadException>(() => TweakCatalog.Load([("Broken.json", file)]));

        Assert.StartsWith("Broken.json(4,", Assert.Single(error.Diagnostics));
        Assert.Contains("Guardrail: GR-REG-04", error.Diagnostics[0]);
    }
}
