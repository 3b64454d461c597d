/*
 * Shows one applied tweak as a row in a restore list. The constructor turns each of the item's
 * actions into an ActionLine, with the original and applied values formatted together, the current
 * value, the prediction text and a tone taken from the prediction. Ticking or unticking the row
 * calls back to its owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>Una actuación de un tweak con su fila de reajuste.</summary>
public sealed class AppliedTweakViewModel : ObservableObject
{
    private readonly RevertItem _item;
    private readonly Action _changed;
    private bool _isSelected;

    public AppliedTweakViewModel(RevertItem item, Action changed)
    {
        _item = item;
        _changed = changed;
        var lines = new List<ActionLine>();
        lines.AddRange(_item.Actions.Select(a => new ActionLine(a.Target,
            UiText.Format("Restore.Values", a.Original, a.Applied), a.Current,
            DomainText.Prediction(a.Prediction), Tones.Of(a.Prediction))));
        Actions = lines.AsReadOnly();
    }

    public string Id => _item.Definition.Id;
    public string Name => _item.Definition.Name;
    public string Meta => UiText.Format("Restore.Meta",
        _item.Instance.FirstTs.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture),
        _item.Instance.Batch, DomainText.Activation(_item.Definition.Activation));

    public IReadOnlyList<ActionLine> Actions { get; }

    /// <summary>
    /// True when at least one action is predicted as Drifted. An item with no actions reports
    /// false.
    /// </summary>
    public bool HasDrift => _item.Actions.Any(a => a.Prediction == RevertPrediction.Drifted);

    public bool IsSelected
    {
        get => _isSelected;
        // The owner's callback runs only when Set reports a change, so assigning the value the row
        // already holds does not notify.
        set { if (Set(ref _isSelected, value)) _changed(); }
    }
}
