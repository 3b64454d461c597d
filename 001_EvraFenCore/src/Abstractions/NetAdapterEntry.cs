/*
 * Immutable record identifying a network adapter by interface GUID, class instance, kind and
 * description.
 */
using EvraFen.Core.Model;

namespace EvraFen.Core.Abstractions;

public sealed record NetAdapterEntry(string InterfaceGuid, string ClassInstance, NetAdapterKind Kind, string Description);
