using Obrotro.Health.Utilities;
using Obrotro.Health.Utilities.Win32API;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Obrotro.Health.DataProviders
{
    #region WFAPI data definition with C# syntax.
    /// <summary>
    /// Manage unmanaged resources loaded for access WFAPI for querying ICA.
    /// </summary>
    internal class CtxWfApiLibrary : IDisposable
    {
        #region Constants

        /// <summary>
        /// The Session ID of current session.
        /// </summary>
        public const int WF_CURRENT_SESSION = -1;

        #endregion

        #region Field

        /// <summary>
        /// Whether the object is already disposed.
        /// </summary>
        private bool mDisposed = false;

        /// <summary>
        /// Saved delegate of WFGetActiveProtocol. 
        /// If we can call the delegate first, we don't need do LoadLibrary/GetProcAddress each time.
        /// </summary>
        WFGetActiveProtocolDelegate mWFGetActiveProtocolDelegate = null;

        /// <summary>
        /// Saved delegate of WFQuerySessionInformation. 
        /// If we can call the delegate first, we don't need do LoadLibrary/GetProcAddress each time.
        /// </summary>
        WFQuerySessionInformationDelegate mWFQuerySessionInformationDelegate = null;

        /// <summary>
        /// Handle of WFAPI instance.
        /// </summary>
        private IntPtr mWfapiModule = IntPtr.Zero;

        #endregion

        #region CtxWfApiLibrary Constructor and Destructor
        /// <summary>
        /// Constructor with no parameter.
        /// </summary>
        public CtxWfApiLibrary()
        {           
            // CtxWfApiLibrary loads a different dll based on the bitness of the process
            string wfapidll = Environment.Is64BitProcess ? "wfapi64.dll" : "wfapi.dll";
            // Prefer the copy installed under the broker agent's ICAService folder.
            string firstSearchPath = Path.Combine(CommonUtils.GetBrokerAgentInstallPath(), "ICAService", wfapidll);
            // Falls back to the bare file name, so the Windows DLL search order decides which copy
            // is loaded.
            if (!File.Exists(firstSearchPath))
                firstSearchPath = wfapidll;

            // If loading fails the handle stays zero, and both wrappers then return their defaults
            // (WFProtocolNone, false) without logging any warning.
            mWfapiModule = Kernel32API.LoadLibrary(firstSearchPath);
        }

        /// <summary>
        /// Get the enum value of current protocol.
        /// Wrapper of WFAPI's WFGetActiveProtocol.
        /// </summary>
        /// <param name="sessionId">the Id of session.</param>
        /// <returns>value of current protocol of the session</returns>
        public WF_PROTOCOL WFGetActiveProtocol(Int32 sessionId)
        {
            Logger.TraceEntry();
            // Returned unchanged when the library is not loaded or the export cannot be found.
            WF_PROTOCOL wfProtocol = WF_PROTOCOL.WFProtocolNone;

            if (null != mWFGetActiveProtocolDelegate)
            {
                wfProtocol = mWFGetActiveProtocolDelegate(sessionId);
            }
            else if (IntPtr.Zero != mWfapiModule)
            {
                string functionName = "WFGetActiveProtocol";

                IntPtr pWFGetActiveProtocol = Kernel32API.GetProcAddress(mWfapiModule, functionName);
                // A missing export only logs a warning and leaves the delegate null, so every
                // later call repeats the lookup and logs again.
                if (pWFGetActiveProtocol != IntPtr.Zero)
                {
                    // The delegate is cached here, so only the first successful call pays for
                    // GetProcAddress.
                    mWFGetActiveProtocolDelegate = (WFGetActiveProtocolDelegate)Marshal.GetDelegateForFunctionPointer(pWFGetActiveProtocol, typeof(WFGetActiveProtocolDelegate));
                    wfProtocol = mWFGetActiveProtocolDelegate(sessionId);
                }
                else
                {
                    /*
                      * Cannot get the address of procedure.
                      */
                    int intErrorCode = Marshal.GetLastWin32Error();
                    Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Cannot get the address of procedure \"{0}\". Error code - {1}", functionName, intErrorCode);
                }
            }

            Logger.TraceExit();
            return wfProtocol;
        }

        /// <summary>
        /// Wrapper of WFAPI's WFQuerySessionInformation.
        /// </summary>
        /// <param name="hServer">A handle to either the local terminal server or an open terminal server object, as returned by the WFOpenServer function. To access local terminal server WF_CURRENT_SERVER_HANDLE can be used</param>
        /// <param name="sessionId">Zero if information for a session other than the current session is being retrieved. If session information is being retrieved for the current session, it must be the Session ID.</param>
        /// <param name="WFInfoClass">Information class is one of the values of WF_INFO_CLASS.</param>
        /// <param name="ppBuffer">Outputs the address of a pointer to a buffer that contains information about the specified session.</param>
        /// <param name="pBytesReturned">Outputs number of bytes returned in the ppBuffer buffer.</param>
        /// <returns>True if success.</returns>
        public bool WFQuerySessionInformation(IntPtr hServer, Int32 sessionId, WF_INFO_CLASS WFInfoClass, out IntPtr ppBuffer, out UInt32 pBytesReturned)
        {
            Logger.TraceEntry();
            bool bRet = false;

            // Out parameters must be set on every path; these are what the caller sees when the
            // module or export is missing.
            ppBuffer = IntPtr.Zero;
            pBytesReturned = 0;

            if (null != mWFQuerySessionInformationDelegate)
            {
                bRet = mWFQuerySessionInformationDelegate(hServer, sessionId, WFInfoClass, out ppBuffer, out pBytesReturned);
            }
            else if (IntPtr.Zero != mWfapiModule)
            {
                // The W suffix selects the wide-character export, so any text the call writes into
                // the buffer is UTF-16.
                string functionName = "WFQuerySessionInformationW";

                IntPtr pWFQuerySessionInformation = Kernel32API.GetProcAddress(mWfapiModule, functionName);
                // Same as the protocol lookup: on failure nothing is cached, and each call retries
                // and warns again.
                if (pWFQuerySessionInformation != IntPtr.Zero)
                {
                    mWFQuerySessionInformationDelegate = (WFQuerySessionInformationDelegate)Marshal.GetDelegateForFunctionPointer(pWFQuerySessionInformation, typeof(WFQuerySessionInformationDelegate));
                    bRet = mWFQuerySessionInformationDelegate(hServer, sessionId, WFInfoClass, out ppBuffer, out pBytesReturned);
                }
                else
                {
                    /*
                    * Cannot get the address of procedure.
                    */
                    int intErrorCode = Marshal.GetLastWin32Error();
                    Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Cannot get the address of procedure \"{0}\". Error code - {1}", functionName, intErrorCode);
                }
            }

            Logger.TraceExit();
            return bRet;
        }

        #endregion

        /// <summary>
        /// Clean the unmanaged resources
        /// </summary>
        ~CtxWfApiLibrary()
        {
            // Only the module handle is released, and Dispose(bool) ignores its argument, so the
            // finalizer and Dispose do the same work.
            this.Dispose(false);
        }

        #region Public Methods
        /// <summary>
        /// Release the unmanaged resources used.
        /// </summary>
        public void Dispose()
        {
            // The mDisposed flag makes repeated Dispose calls do nothing.
            this.Dispose(true);

            // Take yourself off the Finalization queue
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clean unmanaged resources.
        /// </summary>
        /// <param name="bDisposing">Whether the function is called from Dispose</param>
        protected virtual void Dispose(bool bDisposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.mDisposed)
            {
                /*********************************************
                 * Unload the DLL.
                 *********************************************/
                if (IntPtr.Zero != mWfapiModule)
                {
                    // FreeLibrary lowers the module's reference count; the DLL is only unmapped
                    // once that count reaches zero.
                    Kernel32API.FreeLibrary(mWfapiModule);
                    // Cleared so the lookup branches no longer resolve entry points from this
                    // handle.
                    mWfapiModule = IntPtr.Zero;

                    Logger.TraceVerboseNoSrc("WFAPI unloaded");
                }

                // Note disposing has been done.
                this.mDisposed = true;
            }
        }
        #endregion
    }
    #endregion
}
