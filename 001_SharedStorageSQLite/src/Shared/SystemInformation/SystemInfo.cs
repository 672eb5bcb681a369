using System;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public class SystemInfo
    {
        public static SystemInfo Current { get; } = new SystemInfo { DeviceName = Environment.MachineName };

        public string DeviceName { get; private set; }
    }
}
