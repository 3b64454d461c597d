using System;
using System.Collections.Generic;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>Una actuación de un tweak con su fila de reajuste.</summary>
public sealed partial class AppliedTweakViewModel : ObservableObject
{
}
