using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// Slide de boas-vindas / tela de ativação (`LoginView`).
/// <param name="activate">Resolve a chave digitada num <see cref="LicenseCheck"/>.</param>
/// <param name="expired">Licença guardada fora do prazo com esta chave; <see langword="null"/> na primeira vez.</param>
/// <param name="facts">Totais já contados da própria máquina; <see langword="null"/> quando não há nada registado ainda.</param>
/// <param name="renew">Abre direto na página de renovação, para quem já tem licença.</param>
public sealed partial class LoginViewModel : ObservableObject
{
}
