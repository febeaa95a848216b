/*
 * Shared IDE helpers: an error message box titled TSqlCop, and two ways to fetch the text buffer
 * of the active editor view. GetBuffer works synchronously and turns any exception into a failed
 * result. GetBufferAsync first switches to the main thread and then runs the same lookup as a
 * cancellable completion.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using static Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON;
using static Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON;
using static Microsoft.VisualStudio.Shell.Interop.OLEMSGICON;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using static Core.Applications.Async.AsyncFunctions;
using Core.Monads;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Threading;

namespace TSqlCop.Ssms {
	public static class Common {
		public static void ShowErrorMessage(string message) => VsShellUtilities.ShowMessageBox(
					ServiceProvider.GlobalProvider,
					message,
					"TSqlCop",
					OLEMSGICON_CRITICAL,
					OLEMSGBUTTON_OK,
					OLEMSGDEFBUTTON_FIRST);

		public static IResult<IVsTextLines> GetBuffer() {

			try {


				var textManager = (IVsTextManager)Package.GetGlobalService(typeof(SVsTextManager));
				// Both the active view and its buffer must succeed, or a failure is returned.
				if (textManager.GetActiveView(1, null, out var view) == VSConstants.S_OK && view.GetBuffer(out var buffer) == VSConstants.S_OK)
					return buffer.Success();
				return "Couldn't retrieve buffer".Failure<IVsTextLines>();


			} catch (Exception x) {

				// Any exception from the service lookup or the view calls is returned as a failure
				// rather than rethrown.
				return failure<IVsTextLines>(x);

			}


		}

		public static async Task<ICompletion<IVsTextLines>> GetBufferAsync(CancellationToken token) {

			// The text manager is used on the main thread, so the method switches there before the
			// lookup. A cancelled token ends the switch.
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);

			return await runAsync(t => {


				var textManager = (IVsTextManager)Package.GetGlobalService(typeof(SVsTextManager));
				// The first argument of GetActiveView asks for a view that has focus.
				if (textManager.GetActiveView(1, null, out var view) == VSConstants.S_OK && view.GetBuffer(out var buffer) == VSConstants.S_OK)
					return buffer.Completed(t);
				// Having no view or no buffer gives an interrupted completion instead of an
				// exception.
				return "Couldn't retrieve buffer".Interrupted<IVsTextLines>();



			}, token);

		}
	}
}
