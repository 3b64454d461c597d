namespace EvraFen.Cli;

// Libellés de la sortie humaine. Anglais technique par les noms d'outils (CLAUDE.md §12) ; le reste
// est en français. Les libellés de domaine (noms, raisons, diagnostics) viennent d'EvraFen.Texts,
// comme dans Program.cs pour l'UI (migration multi-langues, Raptor #205) ; ce qui est en dur ici est
// la présentation propre de la CLI.
internal static partial class Text
{
}

// Codes de sortie stables pour les scripts (TESTING.md).
public static partial class ExitCodes
{
}
