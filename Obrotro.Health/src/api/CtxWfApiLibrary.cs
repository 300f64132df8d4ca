using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

using Obrotro.Health.Utilities;
using Obrotro.Health.api.Win32API;

namespace Obrotro.Health.api
{
	// Because we are accessing unmanaged code using pInvoke, we don't want to failure to access the unmanaged code to cause a managed code exception
	[SuppressUnmanagedCodeSecurity]
	internal class CtxWfApiLibrary : IDisposable
	{
		private bool mDisposed = false;

		/// <summary>
		/// Passing -1 as the session ID means the session the caller runs in.
		/// </summary>
		public const int WF_CURRENT_SESSION = -1;

		private IntPtr mWfapiModule = IntPtr.Zero;
		private WFGetActiveProtocolDelegate mWFGetActiveProtocolDelegate;
		private WFQuerySessionInformationDelegate mWFQuerySessionInformationDelegate;

		public CtxWfApiLibrary()
		{
			// The DLL is chosen by the bitness of the process, which must match the DLL's.
			string dllName = Environment.Is64BitProcess ? "wfapi64.dll" : "wfapi.dll";
			string fullPath = System.IO.Path.Combine(CommonUtils.GetBrokerAgentInstallPath(), "ICAService", dllName);
			// With only a bare name, LoadLibrary falls back to the standard DLL search order.
			if (!System.IO.File.Exists(fullPath))
				fullPath = dllName; // fall back to default path search

			// On failure this is IntPtr.Zero; both wrappers then return their defaults without
			// making a native call.
			mWfapiModule = Kernel32API.LoadLibrary(fullPath);
		}

		/// <summary>
		/// Wrapper for calling WFGetActiveProtocol in native wfapi.dll
		/// </summary>
		/// <param name="sessionId">Session ID to lookup active protocol for, -1 represents the current session</param>
		public WF_PROTOCOL WFGetActiveProtocol(int sessionId)
		{
			Logger.TraceEntry("WFGetActiveProtocol");

			// Returned unchanged when the library or its export cannot be found.
			WF_PROTOCOL activeProtocol = WF_PROTOCOL.WFProtocolNone;

			// The delegate is cached after the first successful lookup, so GetProcAddress runs
			// once per instance.
			if (mWFGetActiveProtocolDelegate != null)
			{
				activeProtocol = mWFGetActiveProtocolDelegate(sessionId);
			}
			else if (mWfapiModule != IntPtr.Zero)
			{
				string functionName = @"WFGetActiveProtocol";
				// Get pointer to DLL function
				IntPtr pWFGetActiveProtocol = Kernel32API.GetProcAddress(mWfapiModule, functionName);
				if (pWFGetActiveProtocol != IntPtr.Zero)
				{
					// Convert pointer to managed delegate type
					mWFGetActiveProtocolDelegate = Marshal.GetDelegateForFunctionPointer<WFGetActiveProtocolDelegate>(pWFGetActiveProtocol);

					// Call managed delegate
					activeProtocol = mWFGetActiveProtocolDelegate(sessionId);
				}
				else
				{
					int lastWin32Error = Marshal.GetLastWin32Error();
					Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Cannot get the address of procedure \"{0}\". Error code - {1}", functionName, lastWin32Error);
				}
			}

			Logger.TraceExit("WFGetActiveProtocol");

			return activeProtocol;
		}

		/// <summary>
		/// Wrapper for calling WFQuerySessionInformation in native wfapi.dll
		/// </summary>
		/// <param name="hServer">Handle to the server on which to perform the session query. An open server handle, or NULL to indicate the local server.</param>
		/// <param name="sessionId">A session identifier. To query information about your current session, specify WF_CURRENT_SESSION.</param>
		/// <param name="WFInfoClass">An enumerated value that indicates the session information to retrieve.</param>
		/// <param name="ppBuffer">When this method returns, contains the address of a pointer to the returned information or NULL if no information was returned.</param>
		/// <param name="pBytesReturned">When this method returns, contains the address of a double word, which is set to the number of bytes contained in the returned information.</param>
		public bool WFQuerySessionInformation(IntPtr hServer, int sessionId, WF_INFO_CLASS WFInfoClass, out IntPtr ppBuffer, out uint pBytesReturned)
		{
			Logger.TraceEntry("WFQuerySessionInformation");

			// Holds the native function's result; it stays false when the function cannot be
			// called.
			bool bRet = false;
			// Both out values start empty, so callers see Zero and 0 when no native call was made.
			ppBuffer = IntPtr.Zero;
			pBytesReturned = 0;

			if (mWFQuerySessionInformationDelegate != null)
			{
				bRet = mWFQuerySessionInformationDelegate(hServer, sessionId, WFInfoClass, out ppBuffer, out pBytesReturned);
			}
			else if (mWfapiModule != IntPtr.Zero)
			{
				// The "W" suffix selects the wide-character export.
				string functionName = @"WFQuerySessionInformationW";
				// Get pointer to DLL function
				IntPtr pWFQuerySessionInformation = Kernel32API.GetProcAddress(mWfapiModule, functionName);
				if (pWFQuerySessionInformation != IntPtr.Zero)
				{
					// Convert pointer to managed delegate type
					mWFQuerySessionInformationDelegate = Marshal.GetDelegateForFunctionPointer<WFQuerySessionInformationDelegate>(pWFQuerySessionInformation);

					// Call managed delegate
					bRet = mWFQuerySessionInformationDelegate(hServer, sessionId, WFInfoClass, out ppBuffer, out pBytesReturned);
				}
				else
				{
					int lastWin32Error = Marshal.GetLastWin32Error();
					Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Cannot get the address of procedure \"{0}\". Error code - {1}", functionName, lastWin32Error);
				}
			}

			Logger.TraceExit("WFQuerySessionInformation");

			return bRet;
		}

		#region IDisposable

		/// <summary>
		/// The finalizer frees the module if Dispose was never called.
		/// </summary>
		~CtxWfApiLibrary()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the native module handle is released, so both the Dispose and finalizer paths run
		/// the same code.
		/// </summary>
		protected virtual void Dispose(bool bDisposing)
		{
			if (!mDisposed)
			{
				if (mWfapiModule != IntPtr.Zero)
				{
					Kernel32API.FreeLibrary(mWfapiModule);
					mWfapiModule = IntPtr.Zero;
					Logger.TraceVerboseNoSrc("WFAPI unloaded");
				}

				// This makes a repeated Dispose, or the finalizer after Dispose, do nothing.
				mDisposed = true;
			}
		}

		#endregion IDisposable

	}
}
