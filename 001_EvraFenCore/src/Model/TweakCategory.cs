/*
 * Twelve tweak categories numbered 0 to 11 in declaration order, with Power as the default.
 */
namespace EvraFen.Core.Model;

/// <summary>Closed tweak taxonomy.</summary>
public enum TweakCategory
{
    Power,
    Gpu,
    Display,
    Input,
    Network,
    Background,
    Priority,
    Memory,
    Visual,
    Debloat,
    Detox,
    Session,
}
