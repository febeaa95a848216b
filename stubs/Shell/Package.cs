// Stands in for Microsoft.VisualStudio.Shell.Package (Microsoft.VisualStudio.Shell.15.0): the base
// class of a package that the IDE creates, sites and closes. Only the members the add-in calls, and
// SetSite and QueryClose(out int), which the IDE calls.
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace Microsoft.VisualStudio.Shell
{
    public abstract class Package : IServiceProvider
    {
        private readonly ServiceContainer services;
        private IServiceProvider site;

        /// <summary>
        /// As in the SDK, the package's own container already answers IMenuCommandService before
        /// the package is sited.
        /// </summary>
        protected Package()
        {
            services = new ServiceContainer();
            services.AddService(typeof(IMenuCommandService), (container, serviceType) => new OleMenuCommandService(this));
        }

        /// <summary>
        /// The user settings key of the IDE: its registry root under HKEY_CURRENT_USER.
        /// </summary>
        public RegistryKey UserRegistryRoot
        {
            get
            {
                var shell = (IVsShell)GetGlobalService(typeof(SVsShell));
                shell.GetProperty((int)__VSSPROPID.VSSPROPID_VirtualRegistryRoot, out var root);
                return Registry.CurrentUser.CreateSubKey((string)root);
            }
        }

        public static object GetGlobalService(Type serviceType) => ServiceProvider.GlobalProvider.GetService(serviceType);

        /// <summary>
        /// Called by the IDE once the package is created: keeps the site, then runs Initialize.
        /// </summary>
        public void SetSite(IServiceProvider site)
        {
            this.site = site;
            Initialize();
        }

        /// <summary>
        /// Called by the IDE when it is about to close (IVsPackage.QueryClose).
        /// </summary>
        public int QueryClose(out int canClose)
        {
            var result = QueryClose(out bool close);
            canClose = close ? 1 : 0;
            return result;
        }

        protected virtual void Initialize()
        {
        }

        protected virtual int QueryClose(out bool canClose)
        {
            canClose = true;
            return VSConstants.S_OK;
        }

        protected virtual object GetService(Type serviceType) => services.GetService(serviceType) ?? site?.GetService(serviceType);

        object IServiceProvider.GetService(Type serviceType) => GetService(serviceType);
    }
}
