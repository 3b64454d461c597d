/*
 * Two small enums: the power side and a power scheme operation.
 */
namespace EvraFen.Core.Model;

public enum PowerSide
{
    AC,
    DC,
}

public enum PowerSchemeOperation
{
    DuplicateAndActivate,
    Activate,
}
