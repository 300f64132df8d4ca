/* Stand-in for Windows' shlwapi.dll: IsOS, where only OS_ANYSERVER is known, answered from the
 * host data's "ServerOS". */
#include "stub.h"

#define OS_ANYSERVER 29

EXPORT BOOL IsOS(DWORD os)
{
    return os == OS_ANYSERVER && host_server_os() == 1;
}
