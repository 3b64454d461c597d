/*
 * Registry roots and value kinds, each defaulting to its first member.
 */
namespace EvraFen.Core.Model;

public enum RegistryRoot
{
    LocalMachine,
    CurrentUser,
}

public enum RegistryKind
{
    DWord,
    QWord,
    String,
    ExpandString,
    MultiString,
    Binary,
}
