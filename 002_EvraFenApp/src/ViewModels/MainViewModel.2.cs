using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Bench.Model;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

//=================================================== MainViewModel.cs
/// <summary>
/// Shell da janela: ciclo de vida do <see cref="MachineState"/> e navegação entre páginas.
/// A data de hoje vem de um delegate (<see cref="Today"/>), nunca chamando <c>DateTime.Now</c> direto.
/// </summary>
public sealed partial class MainViewModel : ObservableObject {
}
