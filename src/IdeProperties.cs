/*
 * Reads properties of the hosting IDE through IVsShell and the active text selection through DTE.
 * Both services are fetched once, in the static constructor. Each property puts the shell call
 * inside a maybe, so a failed lookup gives no value. The host is told apart by the text of the
 * virtual registry root, and ExtensionDirectory uses that to choose an install subfolder.
 */
using System;
using Core.Computers;
using Core.Monads;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using Core.Dates;
using Core.Collections;
using System.IO;
using SqlConformance.Library.SqlConformance;

namespace TSqlCop.Ssms {
    public static class IdeProperties {
        // Visual Studio shell
        static IVsShell shell;
        static DTE dte;

        static IdeProperties() {
            shell=(IVsShell)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsShell));
            dte=(DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(DTE));
        }
        /// <summary>
        /// Any code other than S_OK gives no value, and the cast runs only on success.
        /// </summary>
        static IMaybe<T> getPropertyValue<T>(int property) {
            return maybe<T>(shell.GetProperty(property, out var value)==VSConstants.S_OK, ()=>(T)value);
        }
        /// <summary>
        /// These are plain substring tests on the registry root, so they are case-sensitive, and a
        /// root containing both texts would make both true.
        /// </summary>
        public static bool IsVisualStudio => RegistryRoot.Required("?").Contains("VisualStudio");
        public static bool IsSsms => RegistryRoot.Required("?").Contains("Management");

        public static IMaybe<string> InstallDirectory => getPropertyValue<string>((int)__VSSPROPID.VSSPROPID_InstallDirectory);

        public static IMaybe<string> RegistryRoot => getPropertyValue<string>((int)__VSSPROPID.VSSPROPID_VirtualRegistryRoot);

        public static IMaybe<string> VisualStudioProjectDirectory => getPropertyValue<string>((int)__VSSPROPID.VSSPROPID_VisualStudioProjDir);

        public static IMaybe<string> VisualStudioUserDirectory => getPropertyValue<string>((int)__VSSPROPID2.VSSPROPID_VisualStudioDir);

        public static IMaybe<bool> ShellInitialized => getPropertyValue<bool>((int)__VSSPROPID4.VSSPROPID_ShellInitialized);

        public static IMaybe<string> LocalAppDataDirectory => getPropertyValue<string>((int)__VSSPROPID4.VSSPROPID_LocalAppDataDir);
        /// <summary>
        /// For an install directory X, this gives X\Extensions\TSqlCop.
        /// </summary>
        public static IMaybe<string> SsmsExtensionDirectory=> InstallDirectory.Map(id=>Path.Combine(id, @"Extensions\TSqlCop"));
        public static IMaybe<string> VisualStudioExtensionDirectory=> InstallDirectory.Map(id=>Path.Combine(id, @"Extensions\Enterprise\TSqlCop"));
        /// <summary>
        /// Any host for which IsSsms is false gets the Visual Studio path, which is
        /// X\Extensions\Enterprise\TSqlCop for install directory X.
        /// </summary>
        public static IMaybe<string> ExtensionDirectory=> IsSsms?SsmsExtensionDirectory:VisualStudioExtensionDirectory;


        /// <summary>
        /// Returns a failure with a message when no window is active or when the selection is not a
        /// text selection. Otherwise it returns the segment taken from the selection.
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
