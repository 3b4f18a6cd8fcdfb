/* Stand-in for the three Advapi32.dll calls that Resource.cs makes for its REG: conditions:
 * RegOpenKeyEx, RegQueryValueEx and RegCloseKey, over the files where Mono keeps its registry.
 * LocalMachine lies under $MONO_REGISTRY_PATH (else /etc/mono/registry), CurrentUser under
 * $HOME/.mono/registry; each key is a lower-case folder whose values.xml holds
 * <value name="..." type="string">...</value>. Mono passes the strings as UTF-8. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define HKEY_CURRENT_USER 0x80000001UL
#define HKEY_LOCAL_MACHINE 0x80000002UL

static int root_folder(unsigned long hKey, char *path, size_t size)
{
    const char *dir;
    if (hKey == HKEY_LOCAL_MACHINE) {
        dir = getenv("MONO_REGISTRY_PATH");
        snprintf(path, size, "%s/LocalMachine", dir ? dir : "/etc/mono/registry");
    } else if (hKey == HKEY_CURRENT_USER) {
        dir = getenv("HOME");
        snprintf(path, size, "%s/.mono/registry/CurrentUser", dir ? dir : "");
    } else {
        return 0;
    }
    return 1;
}

unsigned int RegOpenKeyEx(unsigned long hKey, const char *lpSubKey, unsigned int ulOptions, int samDesired, char **phkResult)
{
    char path[4096];
    struct stat st;
    size_t len;
    const char *c;

    *phkResult = 0;
    if (!root_folder(hKey, path, sizeof(path)))
        return ERROR_FILE_NOT_FOUND;
    len = strlen(path);
    path[len++] = '/';
    /* Each key name becomes a lower-case folder; empty names between backslashes are skipped. */
    for (c = lpSubKey ? lpSubKey : ""; *c && len < sizeof(path) - 1; c++) {
        if (*c != '\\')
            path[len++] = (char)tolower((unsigned char)*c);
        else if (path[len - 1] != '/')
            path[len++] = '/';
    }
    while (len > 0 && path[len - 1] == '/')
        len--;
    path[len] = 0;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return ERROR_FILE_NOT_FOUND;
    *phkResult = strdup(path);
    return ERROR_SUCCESS;
}

/* The handle is the key's folder that RegOpenKeyEx allocated. */
int RegCloseKey(char *hKey)
{
    free(hKey);
    return ERROR_SUCCESS;
}

/* Copies the text from 'from' up to 'end' into 'to', undoing XML escapes. */
static const char *unescape(const char *from, const char *end, char *to, size_t size)
{
    static const char *names[] = { "&lt;", "&gt;", "&amp;", "&quot;", "&apos;" };
    static const char chars[] = "<>&\"'";
    size_t n = 0;
    int i;
    while (from < end && n < size - 1) {
        for (i = 0; i < 5; i++)
            if (strncmp(from, names[i], strlen(names[i])) == 0)
                break;
        if (i < 5) {
            to[n++] = chars[i];
            from += strlen(names[i]);
        } else {
            to[n++] = *from++;
        }
    }
    to[n] = 0;
    return from;
}

int RegQueryValueEx(char *hKey, const char *lpValueName, int lpReserved, unsigned int *lpType, char *lpData, unsigned int *lpcbData)
{
    char file[4200], name[1024], type[64];
    char *xml, *at, *end, *text;
    long size;
    FILE *f;
    int result = ERROR_FILE_NOT_FOUND;

    *lpType = 0;
    if (!hKey)
        return ERROR_FILE_NOT_FOUND;
    snprintf(file, sizeof(file), "%s/values.xml", hKey);
    f = fopen(file, "rb");
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    xml = malloc(size + 1);
    xml[fread(xml, 1, size, f)] = 0;
    fclose(f);

    for (at = strstr(xml, "<value name=\""); at; at = strstr(at, "<value name=\"")) {
        at += strlen("<value name=\"");
        end = strchr(at, '"');
        if (!end)
            break;
        unescape(at, end, name, sizeof(name));
        at = strstr(end, "type=\"");
        if (!at)
            break;
        at += strlen("type=\"");
        end = strchr(at, '"');
        if (!end)
            break;
        unescape(at, end, type, sizeof(type));
        at = end + 1;
        /* Value names match as on Windows, ignoring case. */
        if (strcasecmp(name, lpValueName ? lpValueName : "") != 0)
            continue;
        if (strncmp(at, "/>", 2) == 0) {
            end = at;
        } else {
            at = strchr(at, '>') + 1;
            end = strstr(at, "</value>");
            if (!end)
                break;
        }
        *lpType = strcmp(type, "string") == 0 ? 1 : strcmp(type, "int") == 0 ? 4 : 3;
        text = malloc(end - at + 1);
        unescape(at, end, text, end - at + 1);
        if (strlen(text) + 1 > *lpcbData) {
            result = ERROR_MORE_DATA;
        } else {
            strcpy(lpData, text);
            result = ERROR_SUCCESS;
        }
        *lpcbData = (unsigned int)strlen(text) + 1;
        free(text);
        break;
    }
    free(xml);
    return result;
}
