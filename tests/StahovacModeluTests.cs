using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MelraLin.Jadro.Tests;

/// Malý HTTP server na 127.0.0.1; odpověď volí test podle cesty a začátku rozsahu (Range).
/// <c>Utnout</c> ohlásí o tolik bajtů víc, než pošle (přerušený přenos).
internal sealed class HttpNaLoopbacku : IDisposable
{
    readonly TcpListener l = new(IPAddress.Loopback, 0);
    public readonly List<(string Cesta, long? Od)> Dotazy = [];
    public int Utnout;
    public string Url => $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/model";

    public HttpNaLoopbacku(Func<string, long?, (int Kod, byte[] Telo)> odpoved)
    {
        l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await l.AcceptTcpClientAsync();
                var s = c.GetStream();
                var r = new StreamReader(s, Encoding.ASCII);
                var cesta = (await r.ReadLineAsync())!.Split(' ')[1];
                long? od = null;
                for (string? h; !string.IsNullOrEmpty(h = await r.ReadLineAsync());)
                    if (h.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase)) od = long.Parse(h[13..].TrimEnd('-'));
                lock (Dotazy) Dotazy.Add((cesta, od));
                var (kod, telo) = odpoved(cesta, od);
                await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {kod} X\r\nContent-Length: {telo.Length + Utnout}\r\nConnection: close\r\n\r\n"));
                await s.WriteAsync(telo);
            }
        });
    }

    public void Dispose() => l.Stop();
}

public class StahovacModeluTests
{
    static byte[] Data(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }
    static SouborModelu Soubor(string nazev, byte[] d, string? cesta = null) =>
        new(nazev, d.Length, Convert.ToHexString(SHA256.HashData(d)).ToLowerInvariant(), cesta);

    [Fact]
    public async Task Stahne_overi_a_navaze_na_prerusene_stazeni()
    {
        var a = Data(100_000, 1);
        var b = Data(3000, 2);
        using var server = new HttpNaLoopbacku((cesta, od) =>
        {
            var d = cesta == "/model/a.bin" ? a : cesta == "/model/pod/b.bin" ? b : null;
            return d is null ? (404, []) : od is { } o ? (206, d[(int)o..]) : (200, d);
        });
        var slozka = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(slozka, "a.bin.part"), a[..40_000]);
        var stahovac = new StahovacModelu(new HttpClient(), server.Url, [Soubor("a.bin", a), Soubor("b.bin", b, "pod/b.bin")]);
        var procenta = new List<int>();

        Assert.True(await stahovac.Stahni(slozka, procenta.Add));
        Assert.Equal([("/model/a.bin", 40_000), ("/model/pod/b.bin", (long?)null)], server.Dotazy);
        Assert.Equal(a, File.ReadAllBytes(Path.Combine(slozka, "a.bin")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(slozka, "b.bin")));
        Assert.False(File.Exists(Path.Combine(slozka, "a.bin.part")));
        Assert.Equal(100, procenta[^1]);
        Assert.True(File.Exists(Path.Combine(slozka, ModelPrepisu.Znacka)));

        Assert.True(await stahovac.Stahni(slozka));                           // hotový model se nestahuje
        Assert.Equal(2, server.Dotazy.Count);
        // bez značky se soubory ověří otiskem a stáhne se jen poškozený
        File.Delete(Path.Combine(slozka, ModelPrepisu.Znacka));
        File.WriteAllBytes(Path.Combine(slozka, "b.bin"), new byte[b.Length]);
        Assert.True(await stahovac.Stahni(slozka));
        Assert.Equal(("/model/pod/b.bin", (long?)null), server.Dotazy[^1]);
        Assert.Equal(3, server.Dotazy.Count);
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(slozka, "b.bin")));
    }

    [Fact]
    public async Task Rozsah_416_zahodi_part_a_spatny_otisk_smaze_stazene()
    {
        var a = Data(5000, 3);
        using var server = new HttpNaLoopbacku((_, od) => od is null ? (200, a) : (416, []));
        var slozka = Directory.CreateTempSubdirectory().FullName;
        var part = Path.Combine(slozka, "a.bin.part");
        File.WriteAllBytes(part, Data(800, 4));                               // zbytek jiné verze souboru
        Assert.True(await new StahovacModelu(new HttpClient(), server.Url, [Soubor("a.bin", a)]).Stahni(slozka));
        Assert.Equal([("/model/a.bin", 800), ("/model/a.bin", (long?)null)], server.Dotazy);
        Assert.Equal(a, File.ReadAllBytes(Path.Combine(slozka, "a.bin")));

        var jina = Directory.CreateTempSubdirectory().FullName;
        var spatny = Soubor("a.bin", a) with { Sha256 = new string('0', 64) };
        Assert.False(await new StahovacModelu(new HttpClient(), server.Url, [spatny]).Stahni(jina));
        Assert.Empty(Directory.GetFiles(jina));
    }
}
