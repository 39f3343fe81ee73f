/* Shared by the native stand-ins: prints a line and appends it to <log> beside the library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

static void stub_log(const char *log, const char *line)
{
    Dl_info info;
    char path[4096];
    const char *slash;
    FILE *f;

    printf("%s\n", line);
    fflush(stdout);
    dladdr((void *)stub_log, &info);
    slash = strrchr(info.dli_fname, '/');
    snprintf(path, sizeof path, "%.*s%s", slash ? (int)(slash - info.dli_fname + 1) : 0, info.dli_fname, log);
    if ((f = fopen(path, "a")) != NULL)
    {
        fprintf(f, "%s\n", line);
        fclose(f);
    }
}
