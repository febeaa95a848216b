/*
 * Base for editor markers that attach a message to one span of a Visual Studio text buffer and act
 * as that marker's client for buffer callbacks. Subclasses supply the marker type, the segment and
 * the message. Register, or RegisterAsync, turns the segment into a single-line line marker and
 * stores the created native marker in NativeMarker, and Invalidate later uses that stored marker
 * to invalidate and detach it. RegisterAsync first moves to the main thread, then runs the same
 * creation steps as Register but reports through a completion instead of a result.
 */
using Core.Applications.Async;
using Core.Monads;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using SqlConformance.Library.SqlConformance;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace TSqlCop.Ssms.Markers
{
    public abstract class Marker : IVsTextMarkerClient
    {
        public abstract int MarkerType { get; }

        public abstract Segment Segment { get; }

        public abstract string Message { get; set; }

        /// <summary>
        /// Starts empty and is set only after a marker is created, so Invalidate does nothing for a
        /// marker that was never registered.
        /// </summary>
        public IMaybe<IVsTextLineMarker> NativeMarker { get; set; } = MonadFunctions.none<IVsTextLineMarker>();

        public abstract int GetTipText(IVsTextMarker pMarker, string[] pbstrText = null);

        public abstract int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf);

        public abstract int ExecMarkerCommand(IVsTextMarker pMarker, int iItem);

        public virtual IResult<IVsTextLineMarker> Register(IVsTextLines buffer)
        {
            Segment.Deconstruct(out _, out int length, out int line, out int column);
            --line;
            --column;

            IVsTextLineMarker[] markerBuffer = new IVsTextLineMarker[1];
            // Start and end share one line, so a marker never spans lines; this object is passed
            // as the client, and the new marker comes back in the one-element array.
            int code = buffer.CreateLineMarker(
                MarkerType,
                line, column,
                line, column + length,
                this,
                markerBuffer);

            if (code == VSConstants.S_OK)
            {
                IVsTextLineMarker marker = markerBuffer[0];

                // An S_OK code with an empty slot is still reported as a failure.
                if (marker == null)
                {
                    return MonadExtensions.Failure<IVsTextLineMarker>($"Mark for {Segment} couldn't be created");
                }

                this.NativeMarker = marker.Some();
                return MonadExtensions.Success(marker);
            }
            else
            {
                return MonadExtensions.Failure<IVsTextLineMarker>($"Line marker couldn't be created: code {code}");
            }
        }

        protected virtual async Task<ICompletion<IVsTextLineMarker>> registerAsync(IVsTextLines buffer, CancellationToken token)
        {
            Segment.Deconstruct(out _, out int length, out int line, out int column);
            --line;
            --column;

            IVsTextLineMarker[] markerBuffer = new IVsTextLineMarker[1];
            int code = buffer.CreateLineMarker(
                MarkerType,
                line, column,
                line, column + length,
                this,
                markerBuffer);

            if (code == VSConstants.S_OK)
            {
                IVsTextLineMarker marker = markerBuffer[0];

                if (marker == null)
                {
                    return await AsyncFunctions.runInterrupted<IVsTextLineMarker>($"Mark for {Segment} couldn't be created");
                }

                this.NativeMarker = marker.Some();
                return await AsyncFunctions.runAsync(t => marker.Completed(t), token);
            }
            else
            {
                return await AsyncFunctions.runInterrupted<IVsTextLineMarker>($"Line marker couldn't be created: code {code}");
            }
        }

        public virtual async Task<ICompletion<IVsTextLineMarker>> RegisterAsync(IVsTextLines buffer, CancellationToken token)
        {
            // CreateLineMarker is a buffer call, so execution is moved to the main thread before
            // the shared creation steps run.
            await ThreadHelper.JoinableTaskFactory.
                SwitchToMainThreadAsync(token);
            return await registerAsync(buffer, token);
        }

        public virtual void MarkerInvalidated()
        {
        }

        public virtual void OnBufferSave(string pszFileName)
        {
        }

        public virtual void OnBeforeBufferClose()
        {
        }

        public virtual int OnAfterMarkerChange(IVsTextMarker pMarker) => VSConstants.S_OK;

        [SuppressMessage("Usage", "VSTHRD010:InvokesingleThreadedTypesonMainthread", Justification = "There is one...")]
        public void Invalidate()
        {
            // The native marker is both invalidated and detached from this client, so the buffer
            // stops calling back into it.
            if (NativeMarker.If(out IVsTextLineMarker marker))
            {
                marker.Invalidate();
                marker.UnadviseClient();
            }
        }

        public void OnAfterSpanReload()
        {
        }
    }
}
