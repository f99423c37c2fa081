using System.Runtime.InteropServices;

namespace Evvibex.Host.Services;

/// When an idle app locks itself behind the PIN prompt.
public static class AutoLock
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    /// Null minutes is "Off", which never locks.
    public static bool IsDue(int? minutes, TimeSpan idle) => minutes is { } m && idle >= TimeSpan.FromMinutes(m);

    /// Time since the last keyboard or mouse input anywhere in this Windows session.
    public static TimeSpan IdleTime()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        GetLastInputInfo(ref info);
        return TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.dwTime);
    }
}
