// Stand-in for the program that loads the socket plug-in: it does the host's part and no more.
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;

namespace ExampleHost
{
    public static class Program
    {
        public static void Main()
        {
            var registry = new ServiceRegistry();
            foreach (var pluginType in typeof(PluginRegistrator).Assembly.GetTypes()
                         .Where(t => t.IsDefined(typeof(PluginAttribute), false)))
            {
                Activator.CreateInstance(pluginType, registry);
            }

            var documentRetreiver = registry.Get<IDocumentRetreiver>();
            var statusProvider = registry.Get<IApplicationStatusProvider>();
            string processName;
            while ((processName = Console.ReadLine()) != null)
            {
                var document = documentRetreiver.GetDocument(new ApplicationInfo { ProcessName = processName });
                var status = statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = processName }, IntPtr.Zero);
                Console.WriteLine(document == null
                    ? $"{processName}: no document, status {status}"
                    : $"{processName}: {document.DocumentType} group={document.DocumentGroupName} name={document.DocumentName} title={document.Title}, status {status}");
            }

            Environment.Exit(0);
        }

        private class ServiceRegistry : IServiceRegistry
        {
            private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

            public void RegisterInstance<T>(T instance)
            {
                _instances[typeof(T)] = instance;
            }

            public T Get<T>()
            {
                return (T)_instances[typeof(T)];
            }
        }
    }
}
