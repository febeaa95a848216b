// Stands in for Microsoft.VisualStudio.VSConstants and Microsoft.VisualStudio.ErrorHandler: the
// HRESULT and GUID constants the add-in uses, and HRESULT checks.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio
{
    public static class VSConstants
    {
        public const int S_OK = 0;

        public static readonly Guid LOGVIEWID_Any = new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");
    }

    public static class ErrorHandler
    {
        public static bool Failed(int hr) => hr < 0;

        public static int ThrowOnFailure(int hr)
        {
            if (Failed(hr))
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return hr;
        }
    }
}
