using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

public sealed partial class PlaceboViewModel : ObservableObject, IPage
{
}
