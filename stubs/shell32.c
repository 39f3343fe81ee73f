/* Stand-in for shell32.dll's SHChangeNotify (libshell32.so, which Mono finds for shell32.dll):
   there is no shell to tell, so it records each notification through stub_log. */
#include "stublog.h"

void SHChangeNotify(int eventId, unsigned flags, void *item1, void *item2)
{
    char line[64];

    snprintf(line, sizeof line, "SHChangeNotify 0x%08x 0x%x", eventId, flags);
    stub_log("shell32.log", line);
}
