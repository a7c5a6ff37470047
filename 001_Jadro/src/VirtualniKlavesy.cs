/*
 * Maps each KlavesaVolba option to virtual-key codes, a display name and a masking flag. A
 * shortcut is an array of groups, and each group lists interchangeable left and right keys. Every
 * group must be held, so CtrlShift means either Ctrl plus either Shift. Any other option gives an
 * empty shortcut, code 0 and "Vypnuto".
 */
namespace MelraLin.Jadro;

/// Kódy virtuálních kláves a zkratky pro jednotlivé volby.
public static class VirtualniKlavesy
{
    public const int LCtrl = 0xA2, RCtrl = 0xA3, LAlt = 0xA4, RAlt = 0xA5;
    public const int F8 = 0x77, F9 = 0x78;
    public const int LShift = 0xA0, RShift = 0xA1;
    public const int LWin = 0x5B, RWin = 0x5C;

    /// <summary>
    /// These arrays are shared by every returned CtrlShift or CtrlWin shortcut. Changing one in
    /// place would change later results.
    /// </summary>
    private static readonly int[] Ctrl = { LCtrl, RCtrl };
    private static readonly int[] Shift = { LShift, RShift };
    private static readonly int[] Win = { LWin, RWin };

    public static int[][] Zkratka(KlavesaVolba k) => k switch
    {
        KlavesaVolba.PravyAlt => new[] { new[] { RAlt } },
        KlavesaVolba.PravyCtrl => new[] { new[] { RCtrl } },
        KlavesaVolba.F8 => new[] { new[] { F8 } },
        KlavesaVolba.F9 => new[] { new[] { F9 } },
        KlavesaVolba.CtrlShift => new[] { Ctrl, Shift },
        KlavesaVolba.CtrlWin => new[] { Ctrl, Win },
        _ => Array.Empty<int[]>(),
    };

    /// Kód jednoduché klávesy; u kombinace nebo vypnuté zkratky 0.
    public static int Kod(KlavesaVolba k)
    {
        var s = Zkratka(k);
        // Kod(KlavesaVolba.F8) gives 0x77. Kod(KlavesaVolba.CtrlShift) has two groups and gives 0.
        return s is { Length: 1 } && s[0].Length == 1 ? s[0][0] : 0;
    }

    public static string Nazev(KlavesaVolba k) => k switch
    {
        KlavesaVolba.PravyAlt => "Pravý Alt",
        KlavesaVolba.PravyCtrl => "Pravý Ctrl",
        KlavesaVolba.F8 => "F8",
        KlavesaVolba.F9 => "F9",
        KlavesaVolba.CtrlShift => "Ctrl+Shift",
        KlavesaVolba.CtrlWin => "Ctrl+Win",
        _ => "Vypnuto",
    };

    /// <summary>
    /// True only for right Alt and the two combinations. Single keys such as right Ctrl, F8 and F9
    /// give false.
    /// </summary>
    public static bool Maskovat(KlavesaVolba k) => k is KlavesaVolba.PravyAlt or KlavesaVolba.CtrlShift or KlavesaVolba.CtrlWin;
}
