/* Stand-in for the host facts behind wtsapi32.dll, wfapi.dll and shlwapi.dll (shared helper): reads
 * the top-level "Protocol" and "ServerOS" of the host-data JSON file named by $NETHEALTH_HOST_DATA.
 * The file is re-read on every call, since users edit it while the program runs. A small scanner,
 * no JSON library: only keys of the outermost object are looked at. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "stub.h"

/* The whole file as a NUL-terminated string (malloc'd), or NULL. */
static char *read_host_file(void)
{
    const char *path = getenv("NETHEALTH_HOST_DATA");
    if (!path || !*path)
        return NULL;
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    size_t len = 0, cap = 4096;
    char *buf = malloc(cap);
    while (buf) {
        len += fread(buf + len, 1, cap - len - 1, f);
        if (len < cap - 1)
            break;
        char *bigger = realloc(buf, cap * 2);
        if (!bigger) {
            free(buf);
            buf = NULL;
        } else {
            buf = bigger;
            cap *= 2;
        }
    }
    int bad = ferror(f);
    fclose(f);
    if (!buf)
        return NULL;
    if (bad) {
        free(buf);
        return NULL;
    }
    buf[len] = '\0';
    return buf;
}

/* p points at an opening quote; returns the matching closing quote (or the terminating NUL). */
static const char *string_end(const char *p)
{
    for (p++; *p && *p != '"'; p++)
        if (*p == '\\' && p[1])
            p++;
    return p;
}

static const char *skip_space(const char *p)
{
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')
        p++;
    return p;
}

/* Copies the value of a key of the outermost object into out: a string's raw content, or a
 * literal (true, false, a number) as written. Returns 1 when found. */
static int top_level_value(const char *json, const char *key, char *out, size_t outsize)
{
    size_t keylen = strlen(key);
    int depth = 0;
    for (const char *p = json; *p; p++) {
        if (*p == '"') {
            const char *start = p + 1;
            p = string_end(p);
            if (!*p)
                return 0;
            const char *after = skip_space(p + 1);
            if (depth != 1 || *after != ':')
                continue;
            if ((size_t)(p - start) != keylen || memcmp(start, key, keylen) != 0)
                continue;
            const char *v = skip_space(after + 1), *vend;
            if (*v == '"') {
                vend = string_end(v);
                v++;
            } else {
                for (vend = v; *vend && !strchr(",}] \t\r\n", *vend); vend++)
                    ;
            }
            size_t n = (size_t)(vend - v);
            if (n >= outsize)
                return 0;
            memcpy(out, v, n);
            out[n] = '\0';
            return 1;
        } else if (*p == '{' || *p == '[') {
            depth++;
        } else if (*p == '}' || *p == ']') {
            depth--;
        }
    }
    return 0;
}

static int host_value(const char *key, char *out, size_t outsize)
{
    char *json = read_host_file();
    if (!json)
        return 0;
    int found = top_level_value(json, key, out, outsize);
    free(json);
    return found;
}

int host_protocol(void)
{
    char v[32];
    if (!host_value("Protocol", v, sizeof v))
        return -1;
    if (strcasecmp(v, "Console") == 0)
        return 0;
    if (strcasecmp(v, "ICA") == 0)
        return 1;
    if (strcasecmp(v, "RDP") == 0)
        return 2;
    return -1;
}

int host_server_os(void)
{
    char v[32];
    if (!host_value("ServerOS", v, sizeof v))
        return -1;
    if (strcmp(v, "true") == 0)
        return 1;
    if (strcmp(v, "false") == 0)
        return 0;
    return -1;
}
