/* Stand-in for the WinINET per-connection settings store of Windows (shared by the wininet and
 * winhttp stand-ins). Each connection's options live in $WININET_CONNECTIONS/<name>, one
 * "option=value" line each; the LAN connection is the file "LAN". */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <errno.h>

#define OPTION_COUNT 10
#define PER_CONN_FLAGS 1
#define PER_CONN_PROXY_SERVER 2
#define PROXY_TYPE_DIRECT 1
#define PROXY_TYPE_PROXY 2
#define PROXY_TYPE_AUTO_DETECT 8

typedef struct { char text[OPTION_COUNT][1024]; } connection_t;

static void utf16_to_utf8(const char16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        char16_t c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* Returns a malloc'd UTF-16 copy, as managed code frees what it is handed. */
static char16_t *utf8_to_utf16(const char *in)
{
    size_t len = strlen(in), n = 0;
    char16_t *out = malloc((len + 1) * sizeof(char16_t));
    for (const unsigned char *p = (const unsigned char *)in; *p; ) {
        if (*p < 0x80) out[n++] = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { out[n++] = ((p[0] & 0x1F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (p[1] && p[2]) { out[n++] = ((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else break;
    }
    out[n] = 0;
    return out;
}

static void connection_path(const char16_t *name, char *path, size_t size)
{
    char utf8[256] = "LAN";
    const char *dir = getenv("WININET_CONNECTIONS");
    if (name && *name) utf16_to_utf8(name, utf8, sizeof utf8);
    snprintf(path, size, "%s/%s", dir ? dir : ".", utf8);
}

/* A connection with no file is direct, with no proxy and no script. */
static void connection_load(const char16_t *name, connection_t *conn)
{
    char path[1024], line[1100];
    memset(conn, 0, sizeof *conn);
    snprintf(conn->text[PER_CONN_FLAGS], sizeof conn->text[0], "%d", PROXY_TYPE_DIRECT);
    connection_path(name, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        int option = atoi(line);
        if (!eq || option <= 0 || option >= OPTION_COUNT) continue;
        line[strcspn(line, "\r\n")] = 0;
        snprintf(conn->text[option], sizeof conn->text[0], "%s", eq + 1);
    }
    fclose(f);
}

static int connection_save(const char16_t *name, const connection_t *conn)
{
    char path[1024];
    connection_path(name, path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    for (int i = 1; i < OPTION_COUNT; i++) fprintf(f, "%d=%s\n", i, conn->text[i]);
    fclose(f);
    return 1;
}
