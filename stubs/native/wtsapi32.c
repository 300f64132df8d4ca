/* Stand-in for Windows' wtsapi32.dll: WTSQuerySessionInformationW for WTSClientProtocolType,
 * answered from the host data's "Protocol", and WTSFreeMemory. */
#include <errno.h>
#include <stdlib.h>
#include "stub.h"

#define WTSClientProtocolType 16

/* For WTSClientProtocolType the buffer is one USHORT (Console 0, ICA 1, RDP 2), freed with
 * WTSFreeMemory. Any other class, or no readable protocol in the host data, fails. */
EXPORT BOOL WTSQuerySessionInformationW(HANDLE server, DWORD session_id, int32_t info_class,
                                        void **buffer, DWORD *bytes)
{
    (void)server;
    (void)session_id;
    if (buffer)
        *buffer = NULL;
    if (bytes)
        *bytes = 0;
    if (!buffer || !bytes || info_class != WTSClientProtocolType) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    int protocol = host_protocol();
    if (protocol < 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return FALSE;
    }
    USHORT *value = malloc(sizeof *value);
    if (!value) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return FALSE;
    }
    *value = (USHORT)protocol;
    *buffer = value;
    *bytes = sizeof *value;
    return TRUE;
}

EXPORT void WTSFreeMemory(void *memory)
{
    free(memory);
}
