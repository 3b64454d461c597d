/*
 * An exception that carries a process exit code, which can be read back through ExitCode.
 */
namespace EvraFen.Cli;

internal sealed class CliExitException(int exitCode) : Exception
{
    public int ExitCode { get; } = exitCode;
}
