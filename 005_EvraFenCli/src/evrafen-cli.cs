/*
 * Entry point: sets UTF-8 output without a BOM, builds the host, exits with 1 if the catalog fails
 * to load, and runs the CLI.
 */
using System.Text;
using EvraFen.Catalog;
using EvraFen.Cli;

Console.OutputEncoding = new UTF8Encoding(false);

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    if (!cancellation.IsCancellationRequested)
    {
        // The first Ctrl+C only cancels the token; a second one terminates the process.
        e.Cancel = true;
        cancellation.Cancel();
    }
};

CliHost host;
try
{
    host = CliHost.CreateDefault(Console.Out, Console.Error, Console.In, !Console.IsInputRedirected, cancellation.Token);
}
catch (CatalogLoadException error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

return CliApp.Run(args, host);
