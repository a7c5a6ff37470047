using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelraLin.Video;

/// <summary>
/// Na které obrazovce se nahrává. V nabídce je první hlavní obrazovka, ostatní následují
/// zleva doprava a shora dolů. Klíčem obrazovky je <c>DeviceID</c> monitoru, ne název
/// <c>\\.\DISPLAYn</c>.
/// </summary>
internal static class ObrazovkaVidea
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevices")]
    private static extern bool EnumDisplayDevices(
        string? zarizeni, uint cislo, ref DISPLAY_DEVICE d, uint volby);

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDXGIFactory1(
        ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1 f);

    /// <summary>Seznam pro nabídku: klíč pro uložení, jméno ke zobrazení a obrazovka.</summary>
    public static List<(string Id, string Popis, Screen Obrazovka)> Seznam()
    {
        // Primary comes first (true sorts above false when descending), then screens are ordered
        // by left edge, then top edge. For example, a primary at x 0 and two others at x -1920 and
        // x 1920 get numbers 1, 2 and 3. The number follows the current layout, so only the Id is
        // fit for storing.
        return Screen.AllScreens
            .OrderByDescending(s => s.Primary).ThenBy(s => s.Bounds.Left).ThenBy(s => s.Bounds.Top)
            .ToList()
            .Select((s, i) =>
            {
                var id = Id(s);
                return (id,
                    $"Obrazovka {i + 1}, {s.Bounds.Width}×{s.Bounds.Height}" + (s.Primary ? " (hlavní)" : ""),
                    s);
            })
            .ToList();
    }

    /// <summary>
    /// Obrazovka podle klíče. Když už neexistuje (vypojený monitor, jiný počítač), vrací se
    /// hlavní.
    /// </summary>
    public static Screen Vybrana(string? id)
    {
        var obrazovky = Screen.AllScreens;
        var nalezena = id == null ? null : obrazovky.FirstOrDefault(s => Id(s) == id);
        // PrimaryScreen is nullable, so the first entry of AllScreens is the last fallback.
        return nalezena ?? Screen.PrimaryScreen ?? obrazovky.FirstOrDefault();
    }

    /// <summary>
    /// Stabilní identifikátor monitoru — <c>DeviceID</c> z <c>EnumDisplayDevices</c>.
    /// Když ho nejde zjistit, vrací se <c>DeviceName</c>.
    /// </summary>
    public static string Id(Screen s)
    {
        // Any failure of the native call, including a marshalling exception, ends in the
        // DeviceName fallback below.
        try
        {
            // cb must hold the struct size before the call, because the API reads it to know how
            // much it may fill.
            var d = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            // dwFlags = 1 = EDD_GET_DEVICE_INTERFACE_NAME, jinak DeviceID nevrací.
            if (EnumDisplayDevices(s.DeviceName, 0, ref d, 1) && !string.IsNullOrEmpty(d.DeviceID))
                return d.DeviceID;
        }
        catch { }
        return s.DeviceName;
    }

    /// <summary>
    /// Pořadové číslo výstupu první grafické karty, jehož jméno odpovídá zadanému
    /// <c>\\.\DISPLAYn</c>; když se nenajde, <c>null</c>.
    /// </summary>
    public static int? Vystup(string jmeno)
    {
        IDXGIFactory1? tovarna = null;
        IDXGIAdapter? karta = null;
        try
        {
            var iid = typeof(IDXGIFactory1).GUID;
            // A non-zero HRESULT, not only a negative one, ends the search with null.
            if (CreateDXGIFactory1(ref iid, out tovarna) != 0) return null;
            // Only adapter 0 is searched, so outputs on other adapters are never matched.
            if (tovarna.EnumAdapters(0, out karta) != 0) return null;
            // The loop stops at the first non-zero HRESULT, which DXGI returns past the last
            // output. i is the output's ordinal on this adapter.
            for (uint i = 0; karta.EnumOutputs(i, out var vystup) == 0; i++)
            {
                try
                {
                    // The finally releases each output, also when this return leaves the loop.
                    if (vystup.GetDesc(out var d) == 0
                        && string.Equals(d.DeviceName, jmeno, StringComparison.OrdinalIgnoreCase))
                        return (int)i;
                }
                finally { Marshal.ReleaseComObject(vystup); }
            }
        }
        catch (Exception e) { Uloziste.Zapis("video: pořadí obrazovky " + e.Message); }
        finally
        {
            // These are released in reverse order of creation. The finally also runs for the early
            // returns above.
            if (karta != null) Marshal.ReleaseComObject(karta);
            if (tovarna != null) Marshal.ReleaseComObject(tovarna);
        }
        return null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        /// <summary>
        /// The field order and fixed string lengths must match the native DISPLAY_DEVICEW layout,
        /// or the struct size in cb and the offset of DeviceID are wrong.
        /// </summary>
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    // Rozhraní DXGI jen po metodu, která se volá; pořadí metod musí odpovídat tabulce rozhraní.

    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDXGIFactory1
    {
        /// <summary>
        /// These parameterless members only fill the inherited slots so that EnumAdapters lands in
        /// its own slot. They must never be called.
        /// </summary>
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData();
        void GetParent();
        [PreserveSig] int EnumAdapters(uint i,
            [MarshalAs(UnmanagedType.Interface)] out IDXGIAdapter a);
    }

    [ComImport, Guid("2411e7e1-12ac-4ccf-bd14-9798e8534dc0"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDXGIAdapter
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData();
        void GetParent();
        [PreserveSig] int EnumOutputs(uint i,
            [MarshalAs(UnmanagedType.Interface)] out IDXGIOutput v);
    }

    [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDXGIOutput
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData();
        void GetParent();
        [PreserveSig] int GetDesc(out DXGI_OUTPUT_DESC d);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DXGI_OUTPUT_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        /// <summary>
        /// Pripojeno is a native BOOL, so it is an int here.
        /// </summary>
        public int Left, Top, Right, Bottom, Pripojeno, Otoceni;
        public nint Monitor;
    }
}
