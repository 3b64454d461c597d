using System.Net;
using System.Net.Sockets;
using EvraFen.ActivationClient;
using EvraFen.Catalog;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;

namespace EvraFen.Tests;

public class LicensingTests : IDisposable
{
    private static readonly DateOnly Day = new(2026, 3, 10);
    private readonly string _dir = Directory.CreateTempSubdirectory("evrafen-licence-").FullName;

    private LicenseStore Store() => new(Path.Combine(_dir, "license.key"), () => Day, () => "machine-1",
        () => new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_malformed_or_unsigned_key_is_refused_and_nothing_is_stored()
    {
        var store = Store();

        Assert.Equal(LicenseState.Missing, store.Activate("not a key").State);
        // Well-formed Base32 of the right length, but signed by no one.
        Assert.Equal(LicenseState.Missing, store.Activate("GALROZA-" + new string('A', 140)).State);
        Assert.False(File.Exists(store.File));
        Assert.Null(store.Current());
    }

    [Fact]
    public async Task Online_activation_refused_by_the_server_grants_nothing()
    {
        // The licence server's stand-in: a local listener that refuses every key.
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.StatusCode = 410;
                await context.Response.OutputStream.WriteAsync("""{"error":"revoked"}"""u8.ToArray());
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable(HttpActivationClient.EndpointSetting, $"https://localhost:{port}/api/public/activate");
        using var transport = new PlainHttp();
        using var client = new HttpActivationClient(transport);
        var store = Store();

        var result = await new OnlineActivator(client, store, "1.0.0").ActivateAsync("ARXO-ABCDE-FGHIJ", CancellationToken.None);

        Assert.Equal(OnlineActivationStatus.Revoked, result.Status);
        Assert.Null(result.License);
        Assert.Null(store.OnlineKey());
        // A token that was never signed by the activation service does not count either.
        File.WriteAllLines(Path.ChangeExtension(store.File, ".token"), ["e30.e30.AAAA", "ARXO-ABCDE-FGHIJ"]);
        Assert.Equal(LicenseState.Missing, store.Check().State);
    }

    [Fact]
    public void A_late_activation_does_not_move_a_keys_expiry()
    {
        // Issued on day D with 30 days and activated on D+5: it starts at D+2, the last day of the window.
        var key = new LicenseInfo("00112233AABBCCDD", Day) { Version = 2, DurationDays = 30, ActivatedOn = Day.AddDays(5) };

        Assert.Equal(Day.AddDays(32), key.ExpiresOn);
        Assert.False(key.IsExpiredOn(Day.AddDays(31)));
        Assert.True(key.IsExpiredOn(Day.AddDays(32)));
        Assert.Equal(Day.AddDays(3), (key with { Version = 1 }).ExpiresOn);
    }

    [Fact]
    public void The_test_edition_opens_only_the_safe_optimization_tweaks()
    {
        var tweaks = TweakCatalog.LoadEmbedded().All;
        TweakDefinition Pick(Func<TweakDefinition, bool> match) => tweaks.First(match);
        var safe = Pick(t => !t.IsDebloat && !t.IsDetox && t.Tier == Tier.Safe);
        var advanced = Pick(t => !t.IsDebloat && !t.IsDetox && t.Tier == Tier.Advanced);
        var debloat = Pick(t => t.IsDebloat);

        Assert.Null(EditionPolicy.FirstLocked(LicenseEdition.Test, [safe]));
        Assert.Equal(EditionFeature.Optimization, EditionPolicy.FirstLocked(LicenseEdition.Test, [safe, advanced]));
        Assert.Equal(EditionFeature.Debloat, EditionPolicy.FirstLocked(LicenseEdition.Test, [debloat]));
        Assert.Null(EditionPolicy.FirstLocked(LicenseEdition.Full, [advanced, debloat]));
    }

    [Fact]
    public void Keygen_opens_for_no_one_without_the_real_secret()
    {
        var pem = Path.Combine(_dir, "publisher.pem");
        File.WriteAllText(pem, "-----BEGIN PRIVATE KEY-----\nMIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQg\n-----END PRIVATE KEY-----\n");

        Assert.Equal(PublisherKeyStatus.NotThePublisher, PublisherKey.Open(pem, null, out var publisher));
        Assert.Null(publisher);
        Assert.Equal(PublisherKeyStatus.Missing, PublisherKey.Open(Path.Combine(_dir, "none.pem"), null, out _));
        var credential = """{"Name":"shop","Key":"-----BEGIN ENCRYPTED PRIVATE KEY-----\nAAAA\n-----END ENCRYPTED PRIVATE KEY-----","Certificates":[]}""";
        Assert.Equal(CredentialStatus.WrongPassphrase, ResellerCredential.Open(credential, "guess", out var opened));
        Assert.Null(opened);
    }

    /// <summary>Lets the client's HTTPS endpoint reach the plain-HTTP stand-in.</summary>
    private sealed class PlainHttp() : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = Uri.UriSchemeHttp }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
