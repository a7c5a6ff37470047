namespace MelraLin.Jadro;

/// <summary>
/// Čerstvé mono vzorky stopy (0 mikrofon, 1 počítač) pro živé zpracování;
/// <paramref name="pozice"/> je ve vzorcích stopy při jejím <paramref name="vzorkovani"/>.
/// </summary>
public delegate void BlokZvuku(int stopa, long pozice, int vzorkovani, float[] v, int od, int pocet);
