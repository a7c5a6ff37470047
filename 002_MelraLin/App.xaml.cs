using System.Windows;

namespace MelraLin;

/// <summary>Aplikace: společné prostředky vzhledu (App.xaml). Končí jen výslovně (<c>Shutdown</c>), ne zavřením okna.</summary>
public partial class App : Application
{
    /// <summary>Start: samočinné zkoušky podle argumentů, jinak běh z pevného místa a ovladač lišty.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var a = e.Args;
        string A(int i) => a.Length > i ? a[i] : "";
        // Zkoušky běží v téhle aplikaci bez ovladače a samy končí kódem výsledku.
        switch (A(0))
        {
            case "--test-snimky": Testy.Snimky(A(1)); return;
            case "--test-kodovani": Testy.Kodovani(A(1)); return;
            case "--test-video": Testy.Video(A(1)); return;
            case "--test-prepis": Testy.Prepis(A(1), A(2), a.Length > 3 ? a[3] : null); return;
            case "--test-zivy": Testy.Zivy(A(1), A(2)); return;
            case "--test-cisteni": Testy.Cisteni(A(1), A(2)); return;
        }
        if (Instalace.SpustInstalovanou(string.Join(" ", a)))
        {
            Shutdown();
            return;
        }
        new Ovladac(Jadro.SpousteniPoPrihlaseni.ZRun(a)).Spust();
    }
}
