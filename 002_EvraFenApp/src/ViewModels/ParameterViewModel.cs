using System;
using System.Collections.Generic;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

/// <summary>Un parámetro generado de un tweak, listo para la pestaña.</summary>
public abstract partial class ParameterViewModel : ObservableObject
{
}

/// <summary>Una opción elegible; la etiqueta sale de las traducciones.</summary>
public sealed partial record ChoiceOption;

/// <summary>Un parámetro de elección única: desplegable.</summary>
public sealed partial class ChoiceParameterViewModel : ParameterViewModel
{
}

/// <summary>Una casilla de una lista de selección múltiple.</summary>
public sealed partial class ListOption : ObservableObject
{
}

/// <summary>
/// Lista de selección múltiple: los elementos detectados en esta máquina
/// (inicio) o las bibliotecas de juegos. El valor se captura como las claves
/// seleccionadas separadas por saltos de línea.
/// </summary>
public sealed partial class ListParameterViewModel : ParameterViewModel
{
}

/// <summary>
/// Lista de ejecutables editable que el usuario (o el fichero de perfil) rellena.
/// El valor une las entradas de la lista, con un nombre de ejecutable por línea.
/// </summary>
public sealed partial class TextListParameterViewModel : ParameterViewModel
{
}
