using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;

namespace MelraLin.Prepis;

/// <summary>Paměť a jádra tohoto počítače, podle nichž se volí přepis a počet vláken.</summary>
internal static class Pocitac
{
    /// <summary>Celková fyzická paměť v bajtech.</summary>
    public static long Ram()
    {
        MEMORYSTATUSEX m = new() { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref m))
        {
            throw new System.ComponentModel.Win32Exception();
        }
        return (long)m.ullTotalPhys;
    }

    /// <summary>Logických procesorů ve všech skupinách.</summary>
    public static int LogickychJader() => Jadra().Logickych;

    /// <summary>Fyzických jader.</summary>
    public static int FyzickychJader() => Jadra().Fyzickych;

    /// <summary>
    /// Projde záznamy RelationProcessorCore: každý je jedno fyzické jádro, jeho masky
    /// skupin nesou jeho logické procesory.
    /// </summary>
    private static (int Fyzickych, int Logickych) Jadra()
    {
        const int RelationProcessorCore = 0;
        uint delka = 0;
        GetLogicalProcessorInformationEx(RelationProcessorCore, null, ref delka);
        byte[] b = new byte[delka];
        if (!GetLogicalProcessorInformationEx(RelationProcessorCore, b, ref delka))
        {
            throw new System.ComponentModel.Win32Exception();
        }
        // PROCESSOR_RELATIONSHIP: GroupCount na posunu 30, pole GROUP_AFFINITY od 32
        // (maska velikosti ukazatele, skupina a rezerva dohromady na 16, v 32 bitech na 12 bajtů).
        int velikostSkupiny = IntPtr.Size == 8 ? 16 : 12;
        int fyzickych = 0, logickych = 0;
        for (int o = 0; o < delka; o += BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o + 4)))
        {
            fyzickych++;
            int skupin = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o + 30));
            for (int g = 0; g < skupin; g++)
            {
                int m = o + 8 + 24 + g * velikostSkupiny;
                logickych += IntPtr.Size == 8
                    ? BitOperations.PopCount(BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(m)))
                    : BitOperations.PopCount(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(m)));
            }
        }
        return (fyzickych, logickych);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetLogicalProcessorInformationEx(int vztah, byte[]? b, ref uint delka);
}
