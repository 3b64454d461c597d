using System.Windows.Forms;

using EvraFen.App.ViewModels;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.Views;

/// <summary>
/// The agent's presence in the tray: its status, what it last did, and the way back to the window.
/// </summary>
internal sealed partial class AgentTray : IDisposable
{
}
