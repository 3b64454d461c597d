using System.Globalization;

namespace EvraFen.App.ViewModels;

/// <summary>One axis of the radar: its label and its value, if one was measured.</summary>
public sealed partial record RadarAxis;
