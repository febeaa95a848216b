using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Applications.Async;
using Core.Monads;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using TSqlCop.Ssms.Markers;
using static Core.Monads.AttemptFunctions;
using Unit = Core.Monads.Unit;

namespace TSqlCop.Ssms
{
    /// <summary>
    /// Connects a conformance result to the editor text buffer so markers can be placed. Each
    /// factory fails as a whole if any step fails.
    /// </summary>
    public class NonConformanceMarkers
    {
        /// <summary>
        /// Each step is wrapped in tryTo, so an exception while getting the DTE, the buffer or the
        /// provider becomes a failed result instead of being thrown. The chain stops at the first
        /// failure.
        /// </summary>
        public static IResult<NonConformanceMarkers> Create(SqlContainer sqlContainer, SqlDocument sqlDocument)
        {
            // From the dte2 we'll be able to to the buffer we need to markup.  We'll then be able to take the
            //  output from SqlContainer, iterate through the NonConformances, creating a Marker for each
            //  Add Marker to buffer

            return 
                from dte2 in tryTo(() => (DTE2) Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)))
                from serviceProvider in tryTo(() => new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider) dte2))
                from buffer in Common.GetBuffer()
                from provider in NonConformanceMarkersProvider.Create(sqlContainer, sqlDocument)
                select new NonConformanceMarkers(provider, buffer, sqlContainer.Configuration);
        }

        /// <summary>
        /// GetGlobalService is called only after switching to the main thread. Cancelling the token
        /// ends the wait before the service is requested.
        /// </summary>
        private static async Task<ICompletion<DTE2>> getGlobalServiceAsync(CancellationToken token)
        {
            // https://developercommunity.visualstudio.com/content/problem/648523/microsoftvisualstudioshellpackagegetglobalservice.html
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);

            return await AsyncFunctions.runAsync(t => 
                ((DTE2)Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE))).Completed<DTE2>(t), token);
        }
        /// <summary>
        /// This also switches to the main thread first, because the DTE object is wrapped through
        /// its COM service provider interface.
        /// </summary>
        private static async Task<ICompletion<IServiceProvider>> getServiceProviderAsync(DTE2 dte2, CancellationToken token)
        {
            // https://developercommunity.visualstudio.com/content/problem/648523/microsoftvisualstudioshellpackagegetglobalservice.html
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);

            return await AsyncFunctions.runAsync(t =>
                ((IServiceProvider)new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte2)).Completed(t), token);
        }

        /// <summary>
        /// The steps run in order. A failed or cancelled step ends the chain, and no
        /// NonConformanceMarkers is built.
        /// </summary>
        public static async Task<ICompletion<NonConformanceMarkers>> CreateAsync(SqlContainer sqlContainer, SqlDocument sqlDocument, CancellationToken token)
        {
            // From the dte2 we'll be able to to the buffer we need to markup.  We'll then be able to take the
            //  output from SqlContainer, iterate through the NonConformances, creating a Marker for each
            //  Add Marker to buffer

            return
                await    from dte2 in getGlobalServiceAsync(token)
                    from serviceProvider in getServiceProviderAsync(dte2, token)
                    from buffer in Common.GetBufferAsync(token)
                    from provider in NonConformanceMarkersProvider.CreateAsync(sqlContainer, sqlDocument, token)
                    select new NonConformanceMarkers(provider, buffer, sqlContainer.Configuration);
        }

        /// <summary>
        /// Use this overload when the non-conformances come without a SqlContainer. The dictionary
        /// folder is taken from the configuration passed in.
        /// </summary>
        public static async Task<ICompletion<NonConformanceMarkers>> CreateAsync(NonConformances nonConformances, SqlDocument sqlDocument, IProvideSqlConformanceConfiguration configuration, CancellationToken token)
        {
            // From the dte2 we'll be able to to the buffer we need to markup.  We'll then be able to take the
            //  output from SqlContainer, iterate through the NonConformances, creating a Marker for each
            //  Add Marker to buffer

            return
                await from dte2 in getGlobalServiceAsync(token)
                    from serviceProvider in getServiceProviderAsync(dte2, token)
                    from buffer in Common.GetBufferAsync(token)
                    from provider in NonConformanceMarkersProvider.CreateAsync(nonConformances, configuration.DictionaryFolder, sqlDocument, token)
                    select new NonConformanceMarkers(provider, buffer, configuration);
        }

        public NonConformanceMarkers(NonConformanceMarkersProvider provider, IVsTextLines buffer, IProvideSqlConformanceConfiguration configuration)
        {
            this.provider = provider;
            this.buffer = buffer;
            Configuration = configuration;
        }

        // This constructor supports tests only
        public NonConformanceMarkers(NonConformanceMarkersProvider provider, IVsTextLines buffer)
            :this(provider, buffer, new SqlConformanceConfiguration { ConfigurationFile = (Core.Computers.FileName)"."})
        { }

        /// <summary>
        /// Marks the buffer captured at creation. This fails if the provider was built without
        /// non-conformances.
        /// </summary>
        public IResult<NonConformances> CreateMarkers() => provider.CreateMarkers(buffer);

        public Task<ICompletion<NonConformances>> CreateMarkersAsync(CancellationToken token)
        {
            // The synchronous result is turned into a completion that observes the token.
            return AsyncFunctions.runAsync(t => CreateMarkers().Completion(t), token);
        }

        /// <summary>
        /// Stops at the first syntax exception whose marker cannot be created.
        /// </summary>
        public IResult<Unit> MarkException(SqlSyntaxException[] sqlSyntaxExceptions) => provider.MarkException(buffer, sqlSyntaxExceptions);

        public async Task<ICompletion<Unit>> MarkExceptionAsync(SqlSyntaxException[] sqlSyntaxExceptions, CancellationToken token) => 
            await provider.MarkExceptionAsync(buffer, sqlSyntaxExceptions, token);

        #region Properties

        public IProvideSqlConformanceConfiguration Configuration { get; }

        #endregion

        NonConformanceMarkersProvider provider;
        IVsTextLines buffer;
    }
}
