/*
 * Seven JSON value kinds, with true and false as separate members.
 */
namespace EvraFen.Shared.Json;

internal enum JsonKind { Object, Array, String, Number, True, False, Null }
