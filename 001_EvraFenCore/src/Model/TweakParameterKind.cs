/*
 * Two parameter kinds, Choice (0) and List (1), with Choice as the default.
 */
namespace EvraFen.Core.Model;

public enum TweakParameterKind
{
    Choice,
    List,
}
