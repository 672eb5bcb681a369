// Stand-in for the plug-in host's API that the socket plug-in compiles against; the real host supplies it.
using Finkit.ManicTime.Shared.DocumentTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public DocumentTypes DocumentType { get; set; }
        public string Title { get; set; }
    }
}
