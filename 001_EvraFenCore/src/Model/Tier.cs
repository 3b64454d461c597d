/*
 * Three tiers whose numeric values rise from Safe (0) to Advanced (2).
 */
namespace EvraFen.Core.Model;

public enum Tier
{
    Safe,
    Moderate,
    Advanced,
}
