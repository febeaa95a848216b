using System;
using Core.Computers;
using Core.Monads;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using Core.Dates;
using Core.Collections;
using System.IO;
using SqlConformance.Library.SqlConformance;

namespace TSqlCop.Ssms {
    /// <summary>
    /// Static access to shell properties and the DTE selection.
    /// </summary>
    public static class IdeProperties {
        // Visual Studio shell
        static IVsShell shell;
        /// <summary>
        /// Both services are fetched once in the static constructor. If either is unavailable then,
        /// later calls fail.
        /// </summary>
        static DTE dte;

        static IdeProperties() {
            shell=(IVsShell)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsShell));
            dte=(DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(DTE));
        }
        /// <summary>
        /// A result of 0 is S_OK. Any other code gives no value, and the cast runs only on success.
        /// </summary>
        static IMaybe<T> getPropertyValue<T>(int property) {
            return maybe<T>(shell.GetProperty(property, out var value)==0, ()=>(T)value);
        }
        /// <summary>
        /// With no registry root the text is "?", so both IsVisualStudio and IsSsms give false.
        /// </summary>
        public static bool IsVisualStudio => RegistryRoot.Required("?").Contains("VisualStudio");
        public static bool IsSsms => RegistryRoot.Required("?").Contains("Management");

        public static IMaybe<string> InstallDirectory => getPropertyValue<string>(-9007);

        public static IMaybe<string> RegistryRoot => getPropertyValue<string>(-9002);

        public static IMaybe<string> VisualStudioProjectDirectory => getPropertyValue<string>(-9030);

        public static IMaybe<string> VisualStudioUserDirectory => getPropertyValue<string>(-9037);

        public static IMaybe<bool> ShellInitialized => getPropertyValue<bool>(-9053);

        public static IMaybe<string> LocalAppDataDirectory => getPropertyValue<string>(-9055);
        public static IMaybe<string> SsmsExtensionDirectory=> InstallDirectory.Map(id=>Path.Combine(id, @"Extensions\TSqlCop"));
        public static IMaybe<string> VisualStudioExtensionDirectory=> InstallDirectory.Map(id=>Path.Combine(id, @"Extensions\Enterprise\TSqlCop"));
        /// <summary>
        /// Any registry root without "Management" falls back to the Visual Studio extension path.
        /// </summary>
        public static IMaybe<string> ExtensionDirectory=> IsSsms?SsmsExtensionDirectory:VisualStudioExtensionDirectory;


        /// <summary>
        /// Fails when there is no active window or its selection is not a text selection.
        /// </summary>
        public static IResult<Segment> CurrentSegment() {

            if(dte.ActiveWindow!=null) {
                 
                if(dte.ActiveWindow.Selection is TextSelection selection)
                    return selection.Segment().Success();
                return "Selection is not a text selection".Failure<Segment>();
             }
            return "No active window".Failure<Segment>();
        }

    }
}
