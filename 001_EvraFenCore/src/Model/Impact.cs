/*
 * Impact levels numbered from 0 in declaration order, so High is the default.
 */
namespace EvraFen.Core.Model;

public enum Impact
{
    High,
    Medium,
    Low,
    Contextual,
    None,
}
