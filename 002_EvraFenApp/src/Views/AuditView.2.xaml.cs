using System.Windows;
using System.Windows.Controls;

using EvraFen.App.ViewModels;
using EvraFen.Catalog.Launching;

namespace EvraFen.App.Views;

public partial class AuditView : UserControl
{
}
