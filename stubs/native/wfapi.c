/* Stand-in for the VDA's wfapi64.dll / wfapi.dll (loaded with LoadLibraryA): WFGetActiveProtocol,
 * answered from the host data's "Protocol". */
#include "stub.h"

enum { WFProtocolNone = 0, WFProtocolICA = 1, WFProtocolRDP = 2 };

/* Console reads as None, like an unreadable protocol. */
EXPORT int32_t WFGetActiveProtocol(int32_t session_id)
{
    (void)session_id;
    switch (host_protocol()) {
    case 1:
        return WFProtocolICA;
    case 2:
        return WFProtocolRDP;
    default:
        return WFProtocolNone;
    }
}
