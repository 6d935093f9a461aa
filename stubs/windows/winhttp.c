/* Stand-in for Windows' winhttp.dll: the user's IE proxy settings (from connections.h) and
 * WPAD discovery, which finds nothing here (ERROR_WINHTTP_AUTODETECTION_FAILED). */
#include "connections.h"
#include <stdint.h>

typedef int BOOL;
typedef uint32_t DWORD;

#define ERROR_WINHTTP_AUTODETECTION_FAILED 12180

typedef struct { BOOL fAutoDetect; char16_t *lpszAutoConfigUrl, *lpszProxy, *lpszProxyBypass; } ie_proxy_config_t;

static char16_t *copy_or_null(const char *text) { return text[0] ? utf8_to_utf16(text) : NULL; }

BOOL WinHttpGetIEProxyConfigForCurrentUser(ie_proxy_config_t *config)
{
    connection_t conn;
    connection_load(NULL, &conn);
    int flags = atoi(conn.text[PER_CONN_FLAGS]);
    config->fAutoDetect = (flags & PROXY_TYPE_AUTO_DETECT) != 0;
    config->lpszAutoConfigUrl = copy_or_null(conn.text[4]);
    config->lpszProxy = (flags & PROXY_TYPE_PROXY) ? copy_or_null(conn.text[PER_CONN_PROXY_SERVER]) : NULL;
    config->lpszProxyBypass = copy_or_null(conn.text[3]);
    return 1;
}

void *WinHttpOpen(const char16_t *agent, DWORD access, const char16_t *proxy, const char16_t *bypass, DWORD flags)
{
    return calloc(1, 1);
}

BOOL WinHttpCloseHandle(void *handle)
{
    free(handle);
    return handle != NULL;
}

BOOL WinHttpDetectAutoProxyConfigUrl(DWORD flags, char16_t **url)
{
    *url = NULL;
    errno = ERROR_WINHTTP_AUTODETECTION_FAILED;
    return 0;
}

BOOL WinHttpGetProxyForUrl(void *session, const char16_t *url, void *options, void *proxy_info)
{
    memset(proxy_info, 0, 3 * sizeof(void *));
    errno = ERROR_WINHTTP_AUTODETECTION_FAILED;
    return 0;
}
