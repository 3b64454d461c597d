/*
 * Five service start types, numbered from Boot (0) to Disabled (4).
 */
namespace EvraFen.Core.Model;

public enum ServiceStartType
{
    Boot,
    System,
    Automatic,
    Manual,
    Disabled,
}
