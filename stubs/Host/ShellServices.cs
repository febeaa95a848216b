// Part of the stand-in IDE: its status bar, its shell (properties, message boxes, the solution)
// and the DTE's document and window events. Each answers, through ComProxy, the interop
// interfaces named in its StandsFor.
using System;
using System.Threading;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;

namespace TSqlCop.Host
{
    /// <summary>
    /// Prints every text written to it. While an animation runs, the add-in is at work.
    /// </summary>
    [StandsFor(typeof(IVsStatusbar), typeof(StatusBar))]
    public class IdeStatusBar
    {
        private readonly Action<string> show;
        private int animations;
        private string text = "";

        public IdeStatusBar(Action<string> show)
        {
            this.show = show;
        }

        public bool IsAnimating => Volatile.Read(ref animations) > 0;

        public string Text
        {
            get => text;
            set
            {
                text = value;
                show("status: " + value);
            }
        }

        public int SetColorText(string pszText, uint crForeColor, uint crBackColor)
        {
            Text = pszText;
            return 0;
        }

        public int Animation(int fOnOff, ref object pvIcon)
        {
            if (fOnOff != 0)
            {
                Interlocked.Increment(ref animations);
            }
            else if (Interlocked.Decrement(ref animations) < 0)
            {
                Interlocked.Exchange(ref animations, 0);
            }

            return 0;
        }

        public int IsFrozen(out int pfFrozen)
        {
            pfFrozen = 0;
            return 0;
        }

        public int FreezeOutput(int fFreeze) => 0;
    }

    /// <summary>
    /// The shell: its properties, its message boxes (printed) and the solution, which has no
    /// projects.
    /// </summary>
    [StandsFor(typeof(IVsShell), typeof(IVsUIShell), typeof(IVsSolution))]
    public class IdeShell
    {
        private const string REGISTRY_ROOT = @"Software\Microsoft\SQL Server Management Studio\18.0";
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private readonly Action<string> show;

        public IdeShell(Action<string> show)
        {
            this.show = show;
        }

        /// <summary>
        /// Management Studio's registry root, and the host's own folder as the install directory.
        /// </summary>
        public int GetProperty(int propid, out object pvar)
        {
            switch ((__VSSPROPID)propid)
            {
                case __VSSPROPID.VSSPROPID_VirtualRegistryRoot:
                    pvar = REGISTRY_ROOT;
                    return 0;
                case __VSSPROPID.VSSPROPID_InstallDirectory:
                    pvar = AppDomain.CurrentDomain.BaseDirectory;
                    return 0;
                default:
                    pvar = null;
                    return E_NOTIMPL;
            }
        }

        public int ShowMessageBox(uint dwCompRole, ref Guid rclsidComp, string pszTitle, string pszText, string pszHelpFile,
            uint dwHelpContextID, OLEMSGBUTTON msgbtn, OLEMSGDEFBUTTON msgdefbtn, OLEMSGICON msgicon, int fSysAlert, out int pnResult)
        {
            show($"message box: {pszTitle}: {pszText}");
            pnResult = 1;
            return 0;
        }

        public int GetProjectOfUniqueName(string pszUniqueName, out object ppHierarchy)
        {
            ppHierarchy = null;
            return E_NOTIMPL;
        }
    }

    /// <summary>
    /// The DTE's events: documents opened, closing and saved, and windows activated.
    /// </summary>
    [StandsFor(typeof(Events), typeof(DocumentEvents), typeof(WindowEvents))]
    public class IdeEvents
    {
        public event _dispDocumentEvents_DocumentOpenedEventHandler DocumentOpened;
        public event _dispDocumentEvents_DocumentClosingEventHandler DocumentClosing;
        public event _dispDocumentEvents_DocumentSavedEventHandler DocumentSaved;
        public event _dispWindowEvents_WindowActivatedEventHandler WindowActivated;

        public object get_DocumentEvents(object windowFilter) => this;

        public object get_WindowEvents(object windowFilter) => this;

        public void RaiseOpened(EditorDocument document) => DocumentOpened?.Invoke(ComProxy.For<Document>(document));

        public void RaiseClosing(EditorDocument document) => DocumentClosing?.Invoke(ComProxy.For<Document>(document));

        public void RaiseSaved(EditorDocument document) => DocumentSaved?.Invoke(ComProxy.For<Document>(document));

        public void RaiseActivated(EditorDocument gotFocus, EditorDocument lostFocus) =>
            WindowActivated?.Invoke(ComProxy.For<Window>(gotFocus), ComProxy.For<Window>(lostFocus));
    }
}
