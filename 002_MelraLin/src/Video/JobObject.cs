using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MelraLin.Video;

/// <summary>
/// Úloha Windows (job object), do které se dávají pomocné programy (ffmpeg, deep-filter).
/// Jakmile se úloha zavře — i když lišta spadne a zavře ji až systém —, skončí s ní všechny
/// její procesy, takže po liště nezůstane běžet nic.
/// </summary>
internal sealed class JobObject : IDisposable
{
    private const int JobObjectExtendedLimitInformation = 9;
    private const uint JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;

    private IntPtr uloha;

    public JobObject()
    {
        uloha = CreateJobObject(IntPtr.Zero, null);
        if (uloha == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        info.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        if (!SetInformationJobObject(uloha, JobObjectExtendedLimitInformation, ref info,
                (uint)Marshal.SizeOf<JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
        {
            var chyba = Marshal.GetLastWin32Error();
            CloseHandle(uloha);
            uloha = IntPtr.Zero;
            throw new Win32Exception(chyba);
        }
    }

    /// <summary>Přidá proces do úlohy; skončí nejpozději s ní.</summary>
    public void Pridej(Process p)
    {
        ObjectDisposedException.ThrowIf(uloha == IntPtr.Zero, this);
        if (!AssignProcessToJobObject(uloha, p.Handle)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>Zavře úlohu; procesy, které v ní ještě běží, skončí.</summary>
    public void Dispose()
    {
        var h = Interlocked.Exchange(ref uloha, IntPtr.Zero);
        if (h != IntPtr.Zero) CloseHandle(h);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JOBOBJECT_BASIC_LIMIT_INFORMATION
    {
        public long PerProcessUserTimeLimit;
        public long PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize;
        public UIntPtr MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass;
        public uint SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IO_COUNTERS
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
    {
        public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
        public IO_COUNTERS IoInfo;
        public UIntPtr ProcessMemoryLimit;
        public UIntPtr JobMemoryLimit;
        public UIntPtr PeakProcessMemoryUsed;
        public UIntPtr PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateJobObject(IntPtr atributy, string? jmeno);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(IntPtr uloha, int trida,
        ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION info, uint delka);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(IntPtr uloha, IntPtr proces);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);
}
