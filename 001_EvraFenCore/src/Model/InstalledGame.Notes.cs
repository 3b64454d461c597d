using System.Collections.Generic;

namespace EvraFen.Core.Model
{
    /// <summary>Metadane zainstalowanej gry.</summary>
    public sealed partial record InstalledGame;
}
