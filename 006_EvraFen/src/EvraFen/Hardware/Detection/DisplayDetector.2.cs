using EvraFen.Core.Model;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;
namespace EvraFen.Hardware.Detection;
/// <summary>
/// Enumerate attached displays through the Win32 display configuration.
/// WMI's Win32_VideoController exposes a single current resolution and refresh, so the maximum
/// refresh rate would be unknowable from it.
/// </summary>
internal static partial class DisplayDetector
{
}
