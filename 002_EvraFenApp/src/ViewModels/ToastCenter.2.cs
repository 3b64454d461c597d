using System.Collections.ObjectModel;

namespace EvraFen.App.ViewModels;

/// <summary>Shows at most a few toasts at once and closes each after a fixed lifetime.</summary>
public sealed partial class ToastCenter
{
}
