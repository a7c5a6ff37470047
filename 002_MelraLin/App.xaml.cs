using System.Windows;

namespace MelraLin;

/// <summary>Aplikace: společné prostředky vzhledu (App.xaml). Končí jen výslovně (<c>Shutdown</c>), ne zavřením okna.</summary>
public partial class App : Application
{
}
