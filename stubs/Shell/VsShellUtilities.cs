// Stands in for Microsoft.VisualStudio.Shell.VsShellUtilities: message boxes and the open-document
// test, both asked of the IDE's services.
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public static class VsShellUtilities
    {
        public static int ShowMessageBox(IServiceProvider serviceProvider, string message, string title,
            OLEMSGICON icon, OLEMSGBUTTON msgButton, OLEMSGDEFBUTTON defaultButton)
        {
            var uiShell = (IVsUIShell)serviceProvider.GetService(typeof(SVsUIShell));
            var clsid = Guid.Empty;
            // The HRESULT from ShowMessageBox is ignored here, whereas the SDK's version throws
            // when the call fails.
            uiShell.ShowMessageBox(0, ref clsid, title, message, string.Empty, 0, msgButton, defaultButton, icon, 0, out var result);
            return result;
        }

        public static bool IsDocumentOpen(IServiceProvider serviceProvider, string fullPath, Guid logicalView,
            out IVsUIHierarchy hierarchy, out uint itemID, out IVsWindowFrame windowFrame)
        {
            var openDocument = (IVsUIShellOpenDocument)serviceProvider.GetService(typeof(SVsUIShellOpenDocument));
            var itemIDs = new uint[1];
            openDocument.IsDocumentOpen(null, 0, fullPath, ref logicalView, (uint)__VSIDOFLAGS.IDO_IgnoreLogicalView,
                out hierarchy, itemIDs, out windowFrame, out var open);
            itemID = itemIDs[0];
            return open != 0;
        }
    }
}
