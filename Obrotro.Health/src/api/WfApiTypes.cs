using System;

namespace Obrotro.Health.api
{
    /// <summary>
    /// Protocol of a session as WFGetActiveProtocol reports it, numbered like WTSClientProtocolType
    /// </summary>
    public enum WF_PROTOCOL
    {
        WFProtocolNone = 0,
        WFProtocolICA = 1,
        WFProtocolRDP = 2
    }

    /// <summary>
    /// Session information classes of WFQuerySessionInformation
    /// </summary>
    public enum WF_INFO_CLASS
    {
    }

    /// <summary>
    /// WFGetActiveProtocol exported by wfapi.dll
    /// </summary>
    public delegate WF_PROTOCOL WFGetActiveProtocolDelegate(int sessionId);

    /// <summary>
    /// WFQuerySessionInformationW exported by wfapi.dll
    /// </summary>
    public delegate bool WFQuerySessionInformationDelegate(IntPtr hServer, int sessionId, WF_INFO_CLASS WFInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);
}
