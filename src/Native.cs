using System.Runtime.InteropServices;

namespace NorvaRen
{
    /// <summary>Windows' own power status (GetSystemPowerStatus).</summary>
    public static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemPowerStatus
        {
            public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            public int BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

        public static bool HasBattery()
        {
            // BatteryFlag 128 means "no system battery", 255 "status unknown".
            return GetSystemPowerStatus(out var s) && s.BatteryFlag != 128 && s.BatteryFlag != 255;
        }

        public static (double percent, bool plugged) Battery()
        {
            if (!GetSystemPowerStatus(out var s)) return (100, true);
            // 255 is "unknown" for both the percentage and the AC line.
            return (s.BatteryLifePercent == 255 ? 100 : s.BatteryLifePercent, s.ACLineStatus != 0);
        }
    }
}
