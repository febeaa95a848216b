// Stands in for Microsoft.VisualStudio.Shell.ServiceProvider: services looked up by their GUID from
// an OLE service provider. The host's providers also answer System.IServiceProvider, so no COM
// pointers change hands.
using System;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.VisualStudio.Shell
{
    public class ServiceProvider : IServiceProvider
    {
        private readonly IOleServiceProvider provider;

        public ServiceProvider(IOleServiceProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Set by the IDE before any package is created.
        /// </summary>
        public static ServiceProvider GlobalProvider { get; set; }

        public object GetService(Type serviceType) => ((IServiceProvider)provider).GetService(serviceType);
    }
}
