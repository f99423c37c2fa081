using System.Runtime.InteropServices;

namespace Evvibex.Host.Services;

public sealed record ProcessEntry(int Pid, int ParentPid, string Name);

/// The running processes with their parent ids; null when no snapshot could be taken.
public interface IProcessSnapshot
{
    IReadOnlyList<ProcessEntry>? Take();
}

/// A Toolhelp32 snapshot: one call gives every process and its parent.
public sealed class WindowsProcessSnapshot : IProcessSnapshot
{
    private const uint TH32CS_SNAPPROCESS = 0x2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    public IReadOnlyList<ProcessEntry>? Take()
    {
        IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == new IntPtr(-1))
        {
            return null;
        }
        try
        {
            var entries = new List<ProcessEntry>();
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
            {
                entries.Add(new ProcessEntry((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, entry.szExeFile));
            }
            return entries;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }
}

public static class NativeProcessSnapshot
{
    /// This process's parent from one snapshot; Name is null when the parent has already exited.
    public static (int Pid, string? Name)? ParentOf(int pid)
    {
        IReadOnlyList<ProcessEntry>? processes = new WindowsProcessSnapshot().Take();
        if (processes?.FirstOrDefault(p => p.Pid == pid) is not { } self)
        {
            return null;
        }
        return (self.ParentPid, processes.FirstOrDefault(p => p.Pid == self.ParentPid)?.Name);
    }
}
