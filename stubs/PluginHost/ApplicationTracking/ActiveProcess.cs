// Stand-in for the plug-in host's API that the socket plug-in compiles against; the real host supplies it.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
    }
}
