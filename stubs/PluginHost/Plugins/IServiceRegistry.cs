// Stand-in for the plug-in host's API that the socket plug-in compiles against; the real host supplies it.
namespace Finkit.ManicTime.Shared.Plugins
{
    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
    }
}
