/* Stand-in for Windows' secur32.dll TranslateName: translates a user principal name found in
 * the directory file that AD_DIRECTORY names (see stubs/DirectoryServices/Directory.cs) to its
 * DOMAIN\account name. Mono loads it as libsecur32.so from beside the calling assembly. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define NAME_SAM_COMPATIBLE 2
#define NAME_USER_PRINCIPAL 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332
#define ERROR_NO_SUCH_DOMAIN 1355

static char *trim(char *s)
{
    char *end;
    while (*s == ' ' || *s == '\t')
        s++;
    end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n'))
        *--end = '\0';
    return s;
}

int TranslateName(const char *accountName, int nameFormat, int desiredFormat,
                  char *translatedName, int *size)
{
    const char *path = getenv("AD_DIRECTORY");
    char line[4096];
    FILE *f;

    if (nameFormat != NAME_USER_PRINCIPAL || desiredFormat != NAME_SAM_COMPATIBLE || accountName == NULL || size == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (path == NULL || (f = fopen(path, "r")) == NULL) {
        errno = ERROR_NO_SUCH_DOMAIN;
        return 0;
    }
    while (fgets(line, sizeof line, f) != NULL) {
        char *upn = line, *sam = strchr(line, '|'), *rest;
        if (line[0] == '#' || sam == NULL)
            continue;
        *sam++ = '\0';
        if ((rest = strchr(sam, '|')) != NULL)
            *rest = '\0';
        upn = trim(upn);
        sam = trim(sam);
        if (strcasecmp(upn, accountName) == 0) {
            int needed = (int)strlen(sam) + 1;
            fclose(f);
            if (*size < needed) {
                *size = needed;
                errno = ERROR_INSUFFICIENT_BUFFER;
                return 0;
            }
            memcpy(translatedName, sam, needed);
            *size = needed;
            return 1;
        }
    }
    fclose(f);
    errno = ERROR_NONE_MAPPED;
    return 0;
}
