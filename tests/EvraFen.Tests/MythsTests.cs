using EvraFen.App.Services;

namespace EvraFen.Tests;

public class MythsTests
{
    [Fact]
    public void The_shipped_myths_parse_to_their_entries_and_forbidden_rows()
    {
        var myths = MythCatalog.LoadEmbedded();

        Assert.Equal(["M1", "M2", "M3", "M4", "M5", "M6"], myths.Select(m => m.Id));
        Assert.Equal(["Placebo", "Harmful", "Placebo", "Marginal", "Forbidden", "Forbidden"], myths.Select(m => m.VerdictKey));
        // Each prose entry fills every field its card shows; a table row joins effect and reason.
        Assert.All(myths.Take(4), m => Assert.DoesNotContain(new[] { m.Title, m.Claim, m.Reality, m.Verdict, m.Galroza, m.WhenUseful }, string.IsNullOrEmpty));
        Assert.StartsWith("Effet réel : ", myths[4].Reality);
        Assert.Contains(". Pourquoi c'est interdit : ", myths[5].Reality);
    }
}
