using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.System.SystemInformation;

namespace EvraFen.Hardware.Detection;

internal static partial class MemoryDetector
{
}
