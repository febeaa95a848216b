// The stand-in IDE: it plays Visual Studio / Management Studio around the real SqlPackage. It runs
// the UI thread, answers the services the add-in asks for (the DTE, the text manager, the
// open-document service, the shell, the status bar), keeps the open documents and raises their
// events, and loads the package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using TSqlCop.Ssms;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using Thread = System.Threading.Thread;

namespace TSqlCop.Host
{
    [StandsFor(typeof(DTE), typeof(DTE2), typeof(IOleServiceProvider), typeof(IVsTextManager), typeof(IVsUIShellOpenDocument))]
    public class Ide : IServiceProvider
    {
        private readonly Dictionary<Guid, object> services = new Dictionary<Guid, object>();
        private readonly List<EditorDocument> documents = new List<EditorDocument>();
        private readonly int poolBaseline;

        public Ide(Action<string> show)
        {
            Show = show;
            UiThread = new UiThread();
            StatusBar = new IdeStatusBar(show);
            Shell = new IdeShell(show);
            services[typeof(SDTE).GUID] = this;
            services[typeof(SVsTextManager).GUID] = this;
            services[typeof(SVsUIShellOpenDocument).GUID] = this;
            services[typeof(SVsShell).GUID] = Shell;
            services[typeof(SVsUIShell).GUID] = Shell;
            services[typeof(SVsSolution).GUID] = Shell;
            services[typeof(SVsStatusbar).GUID] = StatusBar;
            UiThread.Invoke(() => ThreadHelper.JoinableTaskFactory = new JoinableTaskContext().Factory);
            ServiceProvider.GlobalProvider = new ServiceProvider(ComProxy.For<IOleServiceProvider>(this));
            poolBaseline = busyPoolThreads();
        }

        public Action<string> Show { get; }

        public UiThread UiThread { get; }

        public IdeStatusBar StatusBar { get; }

        public IdeShell Shell { get; }

        public IdeEvents Events { get; } = new IdeEvents();

        public SqlPackage Package { get; private set; }

        public IReadOnlyList<EditorDocument> Documents => documents;

        public EditorDocument ActiveDocument { get; private set; }

        public EditorDocument ActiveWindow => ActiveDocument;

        /// <summary>
        /// Creates the package and sites it on the UI thread, as the IDE loads a package.
        /// </summary>
        public void Load() => UiThread.Invoke(() =>
        {
            Package = new SqlPackage();
            Package.SetSite(this);
        });

        public object GetService(Type serviceType) =>
            services.TryGetValue(serviceType.GUID, out var service) ? ComProxy.For(service) : null;

        /// <summary>
        /// Waits until the work the add-in started has finished: nothing queued on the UI thread,
        /// no work queued on the pool that has not started (a busy pool starts new work only when
        /// it adds a thread), no more pool threads at work than when the IDE started (work may call
        /// nothing for a while, as the first analysis while it is compiled), no status bar animation
        /// and no call into the IDE for the quiet time.
        /// </summary>
        public bool WaitUntilIdle(TimeSpan quiet, TimeSpan timeout)
        {
            var deadline = DateTime.Now + timeout;
            while (DateTime.Now < deadline)
            {
                // The pool starts its queued work in order, so once this probe runs, work queued
                // before it has started.
                var probe = new ManualResetEventSlim();
                ThreadPool.QueueUserWorkItem(_ => probe.Set());
                if (!probe.Wait(timeout))
                {
                    break;
                }

                Thread.Sleep(20);
                if (UiThread.IsIdle && !StatusBar.IsAnimating && busyPoolThreads() <= poolBaseline && DateTime.Now - ComProxy.LastCall >= quiet && DateTime.Now - UiThread.LastPost >= quiet)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pool threads at work, not counting the calling thread.
        /// </summary>
        private static int busyPoolThreads()
        {
            ThreadPool.GetAvailableThreads(out var available, out _);
            ThreadPool.GetMaxThreads(out var maximum, out _);
            return maximum - available - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
        }

        public EditorDocument Open(string fileName)
        {
            var fullName = Path.GetFullPath(fileName);
            var document = documents.FirstOrDefault(d => d.FullName == fullName);
            if (document != null)
            {
                if (document != ActiveDocument)
                {
                    Activate(document);
                }

                return document;
            }

            document = new EditorDocument(fullName, File.ReadAllText(fullName));
            documents.Add(document);
            ActiveDocument = document;
            Events.RaiseOpened(document);
            return document;
        }

        public void Activate(EditorDocument document)
        {
            var lostFocus = ActiveDocument;
            ActiveDocument = document;
            Events.RaiseActivated(document, lostFocus);
        }

        public void Save(EditorDocument document, string fileName = null)
        {
            if (fileName != null)
            {
                document.FullName = Path.GetFullPath(fileName);
            }

            File.WriteAllText(document.FullName, document.Buffer.Text);
            Events.RaiseSaved(document);
        }

        public void Close(EditorDocument document)
        {
            Events.RaiseClosing(document);
            documents.Remove(document);
            ActiveDocument = null;
            if (documents.Count > 0)
            {
                Activate(documents.Last());
            }
        }

        public int GetActiveView(int fMustHaveFocus, object pBuffer, out object ppView)
        {
            ppView = ActiveDocument;
            return ppView == null ? -1 : 0;
        }

        public int NavigateToLineAndColumn(object pBuffer, ref Guid guidDocViewType, int iStartRow, int iStartIndex, int iEndRow, int iEndIndex)
        {
            var document = documents.FirstOrDefault(d => d.Buffer == pBuffer);
            if (document == null)
            {
                return -1;
            }

            if (document != ActiveDocument)
            {
                Activate(document);
            }

            document.MoveTo(iStartRow + 1, iStartIndex + 1, false);
            return 0;
        }

        public int OpenDocumentViaProject(string pszMkDocument, ref Guid rguidLogicalView, out object ppSP, out object ppHier, out uint pitemid, out object ppWindowFrame)
        {
            ppSP = null;
            ppHier = null;
            pitemid = 0;
            ppWindowFrame = Open(pszMkDocument);
            return 0;
        }

        public int IsDocumentOpen(object pHierCaller, uint itemidCaller, string pszMkDocument, ref Guid rguidLogicalView, uint grfIDO,
            out object ppHierOpen, uint[] pitemidOpen, out object ppWindowFrame, out int pfOpen)
        {
            ppHierOpen = null;
            ppWindowFrame = documents.FirstOrDefault(d => string.Equals(d.FullName, pszMkDocument, StringComparison.OrdinalIgnoreCase));
            pfOpen = ppWindowFrame == null ? 0 : 1;
            return 0;
        }
    }
}
