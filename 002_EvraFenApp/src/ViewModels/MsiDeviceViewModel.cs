/*
 * Holds one row of the MSI tab: the texts and status set at construction and the two commands the
 * caller supplies, none of which change afterwards.
 */
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels
{
    /// Uma linha da aba MSI.
    public sealed partial class MsiDeviceViewModel
    {
        /// <summary>
        /// All values come from the caller; the row has no logic of its own.
        /// </summary>
        public MsiDeviceViewModel(string title, string devices, StatusText status, RelayCommand? activate, RelayCommand? deactivate)
        {
            Title = title;
            Devices = devices;
            Status = status;
            Activate = activate;
            Deactivate = deactivate;
        }

        public string Title { get; }
        public string Devices { get; }
        public StatusText Status { get; }
        public RelayCommand? Activate { get; }
        public RelayCommand? Deactivate { get; }
    }
}
