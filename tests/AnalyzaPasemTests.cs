namespace MelraLin.Jadro.Tests;

public class AnalyzaPasemTests
{
    [Fact]
    public void Ticho_dava_nuly_ton_zvedne_sve_pasmo_stara_data_null()
    {
        var a = new AnalyzaPasem();
        Assert.Null(a.Pasma(0));
        a.Pridej(new float[VlnaPanelu.N], 48000, 1000);
        Assert.Equal(new double[VlnaPanelu.Pasem], a.Pasma(1000));

        var ton = Enumerable.Range(0, VlnaPanelu.N).Select(i => 0.3f * MathF.Sin(2 * MathF.PI * 1000 * i / 48000f)).ToArray();
        a.Pridej(ton, 48000, 2000);
        var p = a.Pasma(2100)!;
        var hrany = VlnaPanelu.Hrany(48000);
        int pasmo = Enumerable.Range(0, VlnaPanelu.Pasem).First(i => 1000.0 * VlnaPanelu.N / 48000 < hrany[i + 1]);
        Assert.Equal(1.0, p[pasmo]);
        Assert.Equal(pasmo, Array.IndexOf(p, p.Max()));
        Assert.Null(a.Pasma(2000 + VlnaPanelu.StareMs + 1));

        a.Pridej(new float[10], 16000, 3000);                 // jiná frekvence zahodí starý kruh
        Assert.Equal(new double[VlnaPanelu.Pasem], a.Pasma(3000));
    }
}
