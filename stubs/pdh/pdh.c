/*
 * Stand-in for pdh.dll, which this machine lacks: libpdh.so, which Mono loads for
 * DllImport("pdh.dll"). It exports PdhLookupPerfNameByIndex alone. The name of a counter index
 * is looked up in the table that Windows keeps for the current language
 * (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\CurrentLanguage, value Counter:
 * id, name, id, name...), read from the file in which Mono's registry emulation stores it.
 * Build: gcc -shared -fPIC -o libpdh.so pdh.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PDH_CSTATUS_NO_OBJECT 0xC0000BB8u
#define PDH_INVALID_ARGUMENT 0xC0000BBDu
#define PDH_INSUFFICIENT_BUFFER 0xC0000BC2u

static const char *counter_key = "/LocalMachine/software/microsoft/windows nt/currentversion/perflib/currentlanguage/values.xml";

static char *read_counter_table(void)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char path[4096];
    snprintf(path, sizeof path, "%s%s", root ? root : "/etc/mono/registry", counter_key);
    FILE *file = fopen(path, "rb");
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    char *text = malloc(size + 1);
    size_t read = fread(text, 1, size, file);
    text[read] = 0;
    fclose(file);
    return text;
}

/* Copies the next <string> element of a string-array into out, XML entities unescaped. */
static const char *next_string(const char *at, const char *end, char *out, size_t out_size)
{
    const char *start = strstr(at, "<string>");
    if (!start || start > end)
        return NULL;
    start += strlen("<string>");
    const char *stop = strstr(start, "</string>");
    if (!stop)
        return NULL;
    static const char *entities[][2] = {{"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"}, {"&amp;", "&"}};
    size_t n = 0;
    for (const char *p = start; p < stop && n + 1 < out_size; n++) {
        size_t i, count = sizeof entities / sizeof entities[0];
        for (i = 0; i < count && strncmp(p, entities[i][0], strlen(entities[i][0])) != 0; i++)
            ;
        out[n] = i < count ? entities[i][1][0] : *p;
        p += i < count ? strlen(entities[i][0]) : 1;
    }
    out[n] = 0;
    return stop + strlen("</string>");
}

/* Writes the UTF-8 text as UTF-16 with its terminating zero; returns the characters needed. */
static uint32_t to_utf16(const unsigned char *s, uint16_t *out, uint32_t out_size)
{
    uint32_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (; extra > 0 && (*s & 0xC0) == 0x80; extra--)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 1 < out_size) {
                out[n] = 0xD800 | ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 | (c & 0x3FF);
            }
            n += 2;
        } else {
            if (n < out_size)
                out[n] = (uint16_t)c;
            n++;
        }
    }
    if (n < out_size)
        out[n] = 0;
    return n + 1;
}

uint32_t PdhLookupPerfNameByIndex(const uint16_t *machine_name, uint32_t index, uint16_t *name_buffer, uint32_t *name_buffer_size)
{
    (void)machine_name;
    if (!name_buffer_size)
        return PDH_INVALID_ARGUMENT;

    char *table = read_counter_table();
    const char *values = table ? strstr(table, "<value name=\"Counter\"") : NULL;
    const char *end = values ? strstr(values, "</value>") : NULL;
    uint32_t status = PDH_CSTATUS_NO_OBJECT;
    char id[64], name[1024];
    const char *at = values;
    while (end && (at = next_string(at, end, id, sizeof id)) && (at = next_string(at, end, name, sizeof name))) {
        if (strtoul(id, NULL, 10) != index)
            continue;
        uint32_t needed = to_utf16((const unsigned char *)name, name_buffer, name_buffer ? *name_buffer_size : 0);
        status = name_buffer && needed <= *name_buffer_size ? 0 : PDH_INSUFFICIENT_BUFFER;
        *name_buffer_size = needed;
        break;
    }
    free(table);
    return status;
}
