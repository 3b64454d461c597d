/*
 * Three adapter kinds numbered 0 to 2, with Ethernet as the default value.
 */
namespace EvraFen.Core.Model;

public enum NetAdapterKind
{
    Ethernet,
    Wifi,
    Other,
}
