using Oblatix.ManicTime.Shared.SystemInformation;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentEntity
    {
        public SystemEnvironment Environment { get; set; }
        public string Timestamp { get; set; }
    }
}
