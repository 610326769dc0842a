/* Stand-in for Windows' iphlpapi.dll, which this machine lacks: GetExtendedTcpTable answers with
   an empty table, so no connection has a known owner. Build: cc -shared -fPIC -o libiphlpapi.so iphlpapi.c */
#include <stdint.h>

#define ERROR_INSUFFICIENT_BUFFER 122

uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int order, uint32_t af, int table_class, uint32_t reserved)
{
    if (table == 0 || *size < 4) {
        *size = 4;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    *(uint32_t *)table = 0; /* dwNumEntries */
    *size = 4;
    return 0;
}
