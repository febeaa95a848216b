// Stands in for Microsoft.VisualStudio.Shell.ThreadHelper: the IDE's UI thread and its
// JoinableTaskFactory (the real one from Microsoft.VisualStudio.Threading).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    public static class ThreadHelper
    {
        private const int RPC_E_WRONG_THREAD = unchecked((int)0x8001010E);

        /// <summary>
        /// Set by the IDE to a factory whose context was made on its UI thread.
        /// </summary>
        public static JoinableTaskFactory JoinableTaskFactory { get; set; }

        public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
        {
            if (!JoinableTaskFactory.Context.IsOnMainThread)
            {
                throw new COMException($"{callerMemberName} must be called on the UI thread.", RPC_E_WRONG_THREAD);
            }
        }
    }
}
