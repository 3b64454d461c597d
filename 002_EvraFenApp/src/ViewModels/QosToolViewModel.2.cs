using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Lists every QoS rule and edits the executable list held by the net.qos.dscp tweak.
/// </summary>
public sealed partial class QosToolViewModel : ObservableObject
{
}
