/*
 * Pairs a folder with an optional scope rule and its indexed flag.
 */
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Primitives;

public sealed record SearchEntry(
    string Folder,
    SearchScopeRule? Rule,
    bool Indexed);
