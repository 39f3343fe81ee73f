/* Stand-in for radepna.dll, the offline client's library (libradepna.so, which Mono finds for
   radepna.dll): deletes nothing, and records each app it is asked to delete through stub_log. */
#include "stublog.h"

unsigned RadePNA_OfflineAppDelete(const uint16_t *appName)
{
    char line[1024] = "RadePNA_OfflineAppDelete ";
    size_t n = strlen(line);

    while (*appName && n < sizeof line - 1)
    {
        line[n++] = (char)*appName++;
    }
    line[n] = 0;
    stub_log("radepna.log", line);
    return 0;
}
