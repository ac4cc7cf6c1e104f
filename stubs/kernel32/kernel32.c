/* Stand-in for Windows kernel32's GetPrivateProfileString and WritePrivateProfileString, so that
 * lorverel.util.Config (DllImport "kernel32") reads and writes real ini files on Linux in tests.
 * Strings arrive as UTF-8. A Windows path is mapped to a Linux one: backslashes become slashes and a
 * path that starts with a backslash (Config's SystemX86 folder is empty here) is taken relative to
 * the current directory; a drive letter ("C:") is dropped the same way.
 * Build: gcc -shared -fPIC -O2 -o libkernel32.so kernel32.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static void map_path(const char *in, char *out, size_t n) {
    const char *p = in;
    if (isalpha((unsigned char)p[0]) && p[1] == ':') p += 2;
    while (*p == '\\') p++;
    size_t i = 0;
    for (; *p && i + 1 < n; p++) out[i++] = *p == '\\' ? '/' : *p;
    out[i] = 0;
}

static char *read_all(const char *path, long *len) {
    FILE *f = fopen(path, "rb");
    if (!f) { *len = 0; return calloc(1, 1); }
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *buf = malloc(*len + 1);
    *len = (long)fread(buf, 1, *len, f);
    buf[*len] = 0;
    fclose(f);
    return buf;
}

/* trims [*s, *e) of blanks */
static void trim(const char **s, const char **e) {
    while (*s < *e && isspace((unsigned char)**s)) (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int eq(const char *s, const char *e, const char *name) {
    size_t n = strlen(name);
    return (size_t)(e - s) == n && strncasecmp(s, name, n) == 0;
}

/* Finds key in section. Returns 1 and the value span, else 0. Also reports where the section ends
 * (end of its last line) and where the key's line starts/ends, for writing. */
static int find(const char *buf, const char *sect, const char *key, const char **vs, const char **ve,
                const char **ls, const char **le, const char **sect_end) {
    int in = 0;
    *sect_end = NULL;
    for (const char *line = buf; *line;) {
        const char *nl = strchr(line, '\n');
        const char *end = nl ? nl : line + strlen(line);
        const char *s = line, *e = end;
        trim(&s, &e);
        if (s < e && *s == '[') {
            const char *c = memchr(s, ']', e - s);
            if (c) {
                const char *ns = s + 1, *ne = c;
                trim(&ns, &ne);
                in = eq(ns, ne, sect);
                if (in) *sect_end = nl ? nl + 1 : end;
            }
        } else if (in && s < e && *s != ';' && *s != '#') {
            *sect_end = nl ? nl + 1 : end;
            const char *q = memchr(s, '=', e - s);
            if (q) {
                const char *ks = s, *ke = q;
                trim(&ks, &ke);
                if (key && eq(ks, ke, key)) {
                    const char *v1 = q + 1, *v2 = e;
                    trim(&v1, &v2);
                    *vs = v1; *ve = v2; *ls = line; *le = nl ? nl + 1 : end;
                    return 1;
                }
            }
        }
        line = nl ? nl + 1 : end;
    }
    return 0;
}

long GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size,
                             const char *file) {
    if (!ret || size <= 0) return 0;
    ret[0] = 0;
    char path[4096];
    map_path(file ? file : "", path, sizeof path);
    long len;
    char *buf = read_all(path, &len);
    const char *vs = NULL, *ve = NULL, *ls, *le, *se;
    if (section && key && find(buf, section, key, &vs, &ve, &ls, &le, &se)) {
        if (ve - vs >= 2 && (*vs == '"' || *vs == '\'') && ve[-1] == *vs) { vs++; ve--; }
    } else {
        vs = def ? def : "";
        ve = vs + strlen(vs);
    }
    size_t n = (size_t)(ve - vs);
    if (n > (size_t)size - 1) n = (size_t)size - 1;
    memcpy(ret, vs, n);
    ret[n] = 0;
    free(buf);
    return (long)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file) {
    if (!section) return 0;
    char path[4096];
    map_path(file ? file : "", path, sizeof path);
    long len;
    char *buf = read_all(path, &len);
    const char *vs, *ve, *ls = NULL, *le = NULL, *se;
    int found = find(buf, section, key, &vs, &ve, &ls, &le, &se);
    FILE *f = fopen(path, "wb");
    if (!f) { free(buf); return 0; }
    if (found) {
        fwrite(buf, 1, ls - buf, f);
        if (val) fprintf(f, "%s=%s\n", key, val);
        fputs(le, f);
    } else if (key && val) {
        if (se) {
            fwrite(buf, 1, se - buf, f);
            if (se > buf && se[-1] != '\n') fputc('\n', f);
            fprintf(f, "%s=%s\n", key, val);
            fputs(se, f);
        } else {
            fputs(buf, f);
            if (len > 0 && buf[len - 1] != '\n') fputc('\n', f);
            fprintf(f, "[%s]\n%s=%s\n", section, key, val);
        }
    } else {
        fputs(buf, f);
    }
    fclose(f);
    free(buf);
    return 1;
}
