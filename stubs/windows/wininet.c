/* Stand-in for Windows' wininet.dll: the connected state, the per-connection proxy options
 * (kept by connections.h), and a plain HTTP GET over sockets, direct or through a proxy. */
#include "connections.h"
#include <stdint.h>
#include <dirent.h>
#include <unistd.h>
#include <netdb.h>
#include <sys/socket.h>

typedef int BOOL;
typedef uint32_t DWORD;

#define INTERNET_OPTION_PER_CONNECTION_OPTION 75
#define INTERNET_PER_CONN_AUTOCONFIG_LAST_DETECT_TIME 8
#define INTERNET_OPEN_TYPE_PRECONFIG 0
#define INTERNET_OPEN_TYPE_PROXY 3
#define INTERNET_CONNECTION_LAN 0x02
#define INTERNET_CONNECTION_OFFLINE 0x20
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INTERNET_INVALID_URL 12005
#define ERROR_INTERNET_NAME_NOT_RESOLVED 12007
#define ERROR_INTERNET_CANNOT_CONNECT 12029

typedef struct { DWORD dwOption; union { DWORD dwValue; char16_t *pszValue; uint64_t ftValue; } Value; } option_t;
typedef struct { DWORD dwSize; char16_t *pszConnection; DWORD dwOptionCount; DWORD dwOptionError; option_t *pOptions; } option_list_t;

typedef struct { int fd; char proxy[1024]; int use_proxy; } handle_t;

/* Connected through the LAN when an interface other than loopback is up. */
BOOL InternetGetConnectedStateExW(DWORD *flags, char16_t *name, DWORD name_len, DWORD reserved)
{
    char path[300], state[32] = "";
    struct dirent *entry;
    DIR *dir = opendir("/sys/class/net");
    *flags = INTERNET_CONNECTION_OFFLINE;
    while (dir && (entry = readdir(dir))) {
        if (entry->d_name[0] == '.' || strcmp(entry->d_name, "lo") == 0) continue;
        snprintf(path, sizeof path, "/sys/class/net/%s/operstate", entry->d_name);
        FILE *f = fopen(path, "r");
        if (f) { if (!fgets(state, sizeof state, f)) state[0] = 0; fclose(f); }
        if (strncmp(state, "up", 2) == 0 || strncmp(state, "unknown", 7) == 0) *flags = INTERNET_CONNECTION_LAN;
    }
    if (dir) closedir(dir);
    const char *lan = "LAN Connection";
    for (DWORD i = 0; name && i < name_len; i++) { name[i] = (char16_t)lan[i]; if (!lan[i]) break; }
    return *flags == INTERNET_CONNECTION_LAN;
}

static int is_number_option(DWORD option) { return option == 1 || option == 5 || option == 7; }

BOOL InternetQueryOptionW(void *h, DWORD option, option_list_t *list, DWORD *size)
{
    connection_t conn;
    if (option != INTERNET_OPTION_PER_CONNECTION_OPTION || !list) { errno = ERROR_INVALID_PARAMETER; return 0; }
    connection_load(list->pszConnection, &conn);
    for (DWORD i = 0; i < list->dwOptionCount; i++) {
        DWORD o = list->pOptions[i].dwOption;
        if (o == 0 || o >= OPTION_COUNT) { list->dwOptionError = i; errno = ERROR_INVALID_PARAMETER; return 0; }
        if (o == INTERNET_PER_CONN_AUTOCONFIG_LAST_DETECT_TIME) list->pOptions[i].Value.ftValue = strtoull(conn.text[o], NULL, 10);
        else if (is_number_option(o)) list->pOptions[i].Value.dwValue = (DWORD)strtoul(conn.text[o], NULL, 10);
        else list->pOptions[i].Value.pszValue = conn.text[o][0] ? utf8_to_utf16(conn.text[o]) : NULL;
    }
    return 1;
}

BOOL InternetSetOptionW(void *h, DWORD option, option_list_t *list, DWORD size)
{
    connection_t conn;
    if (option != INTERNET_OPTION_PER_CONNECTION_OPTION || !list) { errno = ERROR_INVALID_PARAMETER; return 0; }
    connection_load(list->pszConnection, &conn);
    for (DWORD i = 0; i < list->dwOptionCount; i++) {
        DWORD o = list->pOptions[i].dwOption;
        if (o == 0 || o >= OPTION_COUNT) { list->dwOptionError = i; errno = ERROR_INVALID_PARAMETER; return 0; }
        if (o == INTERNET_PER_CONN_AUTOCONFIG_LAST_DETECT_TIME) snprintf(conn.text[o], sizeof conn.text[0], "%llu", (unsigned long long)list->pOptions[i].Value.ftValue);
        else if (is_number_option(o)) snprintf(conn.text[o], sizeof conn.text[0], "%u", list->pOptions[i].Value.dwValue);
        else utf16_to_utf8(list->pOptions[i].Value.pszValue, conn.text[o], sizeof conn.text[0]);
    }
    return connection_save(list->pszConnection, &conn);
}

/* The preconfigured access type takes the LAN connection's manual proxy when it is enabled. */
void *InternetOpenW(const char16_t *agent, DWORD access, const char16_t *proxy, const char16_t *bypass, DWORD flags)
{
    handle_t *h = calloc(1, sizeof *h);
    h->fd = -1;
    if (access == INTERNET_OPEN_TYPE_PROXY && proxy) {
        utf16_to_utf8(proxy, h->proxy, sizeof h->proxy);
        h->use_proxy = 1;
    } else if (access == INTERNET_OPEN_TYPE_PRECONFIG) {
        connection_t conn;
        connection_load(NULL, &conn);
        if ((atoi(conn.text[PER_CONN_FLAGS]) & PROXY_TYPE_PROXY) && conn.text[PER_CONN_PROXY_SERVER][0]) {
            snprintf(h->proxy, sizeof h->proxy, "%s", conn.text[PER_CONN_PROXY_SERVER]);
            h->use_proxy = 1;
        }
    }
    return h;
}

static int connect_to(const char *host, const char *port)
{
    struct addrinfo hints = {0}, *res, *ai;
    int fd = -1;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &res) != 0) { errno = ERROR_INTERNET_NAME_NOT_RESOLVED; return -1; }
    for (ai = res; ai && fd < 0; ai = ai->ai_next) {
        fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) { close(fd); fd = -1; }
    }
    freeaddrinfo(res);
    if (fd < 0) errno = ERROR_INTERNET_CANNOT_CONNECT;
    return fd;
}

/* Splits "host[:port]" (an optional "http://" and path dropped) into host and port. */
static void split_host(const char *text, char *host, char *port)
{
    if (strncmp(text, "http://", 7) == 0) text += 7;
    size_t len = strcspn(text, "/");
    snprintf(host, 256, "%.*s", (int)len, text);
    char *colon = strchr(host, ':');
    strcpy(port, "80");
    if (colon) { snprintf(port, 16, "%s", colon + 1); *colon = 0; }
}

void *InternetOpenUrlW(handle_t *session, const char16_t *url16, const char16_t *headers, DWORD headers_len, DWORD flags, void *context)
{
    char url[2048], host[256], port[16], request[2600], line[1];
    utf16_to_utf8(url16, url, sizeof url);
    if (strncmp(url, "http://", 7) != 0) { errno = ERROR_INTERNET_INVALID_URL; return NULL; }
    split_host(session->use_proxy ? session->proxy : url, host, port);
    int fd = connect_to(host, port);
    if (fd < 0) return NULL;

    char urlhost[256], urlport[16];
    const char *path = strchr(url + 7, '/');
    split_host(url, urlhost, urlport);
    snprintf(request, sizeof request, "GET %s HTTP/1.0\r\nHost: %s\r\nPragma: no-cache\r\nConnection: close\r\n\r\n",
             session->use_proxy ? url : (path ? path : "/"), urlhost);
    if (write(fd, request, strlen(request)) < 0) { close(fd); errno = ERROR_INTERNET_CANNOT_CONNECT; return NULL; }

    /* skip the status line and headers up to the blank line */
    int newlines = 0;
    while (newlines < 2 && read(fd, line, 1) == 1) {
        if (line[0] == '\n') newlines++;
        else if (line[0] != '\r') newlines = 0;
    }
    handle_t *h = calloc(1, sizeof *h);
    h->fd = fd;
    return h;
}

BOOL InternetReadFile(handle_t *h, void *buffer, DWORD size, DWORD *read_count)
{
    ssize_t n = read(h->fd, buffer, size);
    *read_count = n > 0 ? (DWORD)n : 0;
    return n >= 0;
}

BOOL InternetCloseHandle(handle_t *h)
{
    if (!h) return 0;
    if (h->fd >= 0) close(h->fd);
    free(h);
    return 1;
}
