using System.Reflection;
using EvraFen.Bench;
using EvraFen.Bench.Model;
using EvraFen.Bench.Storage;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Cleaning;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;
using EvraFen.Core.Windows;
using EvraFen.Hardware;
using EvraFen.Catalog;

namespace EvraFen.App.Services;

/// <summary>
/// Composition root produkcyjnego AppEngine: samo <c>new</c>, żadnej logiki.
/// </summary>
public static partial class AppComposition
{
}
