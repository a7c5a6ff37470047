/*
 * Delivers text into the foreground window by putting it on the clipboard and sending Ctrl+V. It
 * then restores the previous clipboard contents if nothing overwrote them meanwhile. If no other
 * window is in front, the text is only left on the clipboard.
 */
namespace MelraLin.Jadro;

public sealed class Vkladac
{
    private readonly ISchranka schranka;
    private readonly IOkna okna;
    // hodiny se injektují, aby zkouška nečekala reálně
    private readonly Func<int, Task> pockej;
    public int PauzaPredVlozenim { get; init; } = 40;
    public int PauzaPredObnovou { get; init; } = 400;

    public Vkladac(ISchranka schranka, IOkna okna, Func<int, Task>? pockej = null)
    {
        this.schranka = schranka;
        this.okna = okna;
        // Without an injected wait, real Task.Delay milliseconds are used.
        this.pockej = pockej ?? (ms => Task.Delay(ms));
    }

    public async Task<VysledekVlozeni> Vloz(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return VysledekVlozeni.Nic;
        if (!okna.CiziOknoVPopredi())
        {
            schranka.NastavText(text);
            return VysledekVlozeni.VeSchrance;
        }
        // záloha schránky jen tehdy, když je kam psát
        var kamPsat = okna.JeKamPsat();
        // With nowhere to type, zaloha stays null and the pasted text remains on the clipboard
        // afterwards.
        var zaloha = kamPsat ? schranka.Zalohuj() : null;
        schranka.NastavText(text);
        // Gives the clipboard time to take the new text before the paste keystroke.
        await pockej(PauzaPredVlozenim);
        okna.PosliCtrlV();
        if (!kamPsat)
            return VysledekVlozeni.VeSchrance;
        // Waits so the target window can read the clipboard before it is restored.
        await pockej(PauzaPredObnovou);
        // obnova, jen když se schránka po našem vkládání nepsala
        if (schranka.Text() == text)
            schranka.Obnov(zaloha);
        return VysledekVlozeni.Vlozeno;
    }
}
