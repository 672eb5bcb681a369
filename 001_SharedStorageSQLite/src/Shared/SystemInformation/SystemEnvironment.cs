using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// Where a timeline lives or a change came from: this installation's id and its device name.
    /// </summary>
    public class SystemEnvironment
    {
        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }

        public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo deviceInfo)
        {
            return new SystemEnvironment { EnvironmentId = deviceInfo.EnvironmentId, DeviceName = systemInfo.DeviceName };
        }
    }
}
