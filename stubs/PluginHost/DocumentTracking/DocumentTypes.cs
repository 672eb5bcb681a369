// Stand-in for the plug-in host's API that the socket plug-in compiles against; the real host supplies it.
namespace Finkit.ManicTime.Shared.DocumentTracking
{
    public enum DocumentTypes
    {
        WebSite
    }
}
