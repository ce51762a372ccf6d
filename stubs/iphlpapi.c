/* Stand-in for Windows' iphlpapi.dll, built into libiphlpapi.so: GetIpForwardTable over the route
   table in the text file named by ROUTE_TABLE, one route a line:
   destination netmask next-hop interface-index metric */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned int DWORD;
enum { ROW_DWORDS = 14, ERROR_INSUFFICIENT_BUFFER = 122 };

static int by_destination(const void *a, const void *b)
{
    DWORD x = ntohl(*(const DWORD *)a), y = ntohl(*(const DWORD *)b);
    return (x > y) - (x < y);
}

int GetIpForwardTable(DWORD *table, DWORD *size, int order)
{
    const char *path = getenv("ROUTE_TABLE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256], destination[64], mask[64], next_hop[64];
    unsigned int if_index, metric;
    DWORD *rows = NULL, count = 0, needed;

    while (file && fgets(line, sizeof line, file)) {
        if (sscanf(line, "%63s %63s %63s %u %u", destination, mask, next_hop, &if_index, &metric) != 5)
            continue;
        rows = realloc(rows, (count + 1) * ROW_DWORDS * sizeof(DWORD));
        DWORD *row = memset(rows + count++ * ROW_DWORDS, 0, ROW_DWORDS * sizeof(DWORD));
        row[0] = inet_addr(destination);
        row[1] = inet_addr(mask);
        row[3] = inet_addr(next_hop);
        row[4] = if_index;
        row[9] = metric;
    }
    if (file)
        fclose(file);
    needed = sizeof(DWORD) * (1 + count * ROW_DWORDS);
    if (!table || *size < needed) {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    if (order && count)
        qsort(rows, count, ROW_DWORDS * sizeof(DWORD), by_destination);
    table[0] = count;
    if (count)
        memcpy(table + 1, rows, count * ROW_DWORDS * sizeof(DWORD));
    free(rows);
    return 0;
}
