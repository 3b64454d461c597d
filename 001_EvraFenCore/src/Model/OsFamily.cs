/*
 * Two OS families, where an unset value defaults to Win10 (0).
 */
namespace EvraFen.Core.Model;

public enum OsFamily
{
    Win10,
    Win11,
}
