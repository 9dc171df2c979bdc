/*
 * Shared by the native stand-ins in this folder (advapi32.c, netapi32.c, metainfoddc.c), which serve
 * the Windows DLLs that the scanner calls when it runs under Mono on Linux. Not part of the scanner.
 *
 * Windows paths arrive as UTF-16; \\SERVER\SHARE\x and \\?\UNC\SERVER\SHARE\x are the local
 * //SERVER/SHARE/x, as MONO_IOMAP maps them for the managed calls. A file's security descriptor is
 * made from its owner, group and mode bits.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SE_DACL_PRESENT 0x0004
#define SE_DACL_PROTECTED 0x1000
#define SE_SELF_RELATIVE 0x8000

#define OWNER_SECURITY_INFORMATION 1
#define GROUP_SECURITY_INFORMATION 2
#define DACL_SECURITY_INFORMATION 4

/* SECURITY_DESCRIPTOR_RELATIVE: the parts are found by their offsets from its start. */
typedef struct {
    uint8_t Revision;
    uint8_t Sbz1;
    uint16_t Control;
    uint32_t Owner;
    uint32_t Group;
    uint32_t Sacl;
    uint32_t Dacl;
} SD_RELATIVE;

/* UTF-16 to a malloc'd UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n])
        n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return s;
}

/* UTF-8 to UTF-16 in out (when not NULL), with its terminator; returns the units written before it. */
static size_t utf8_to_utf16(const char *s, uint16_t *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) {
                out[n] = 0xD800 + ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF);
            }
            n += 2;
        } else {
            if (out)
                out[n] = c;
            n++;
        }
    }
    if (out)
        out[n] = 0;
    return n;
}

/* A Windows path to the malloc'd local one. */
static char *local_path(const uint16_t *w)
{
    char *s = utf16_to_utf8(w);
    if (strncmp(s, "\\\\?\\UNC\\", 8) == 0)
        memmove(s + 2, s + 8, strlen(s + 8) + 1);
    for (char *p = s; *p; p++)
        if (*p == '\\')
            *p = '/';
    return s;
}

/* Writes the SID S-1-<authority>-<sub...> at p; returns its length. */
static size_t write_sid(uint8_t *p, uint8_t authority, int count, uint32_t sub0, uint32_t sub1)
{
    uint32_t sub[2] = {sub0, sub1};
    p[0] = 1;
    p[1] = count;
    memset(p + 2, 0, 5);
    p[7] = authority;
    memcpy(p + 8, sub, 4 * count);
    return 8 + 4 * count;
}

/* Appends an ACCESS_ALLOWED ACE for the SID when the three mode bits grant anything. */
static size_t write_ace(uint8_t *acl, size_t at, unsigned bits, uint8_t authority, int count, uint32_t sub0, uint32_t sub1)
{
    uint32_t mask = (bits & 4 ? 0x120089 : 0) | (bits & 2 ? 0x120116 : 0) | (bits & 1 ? 0x1200A0 : 0);
    if (!mask)
        return at;
    uint8_t *ace = acl + at;
    uint16_t size = 8 + write_sid(ace + 8, authority, count, sub0, sub1), aces;
    ace[0] = 0; /* ACCESS_ALLOWED_ACE_TYPE */
    ace[1] = 0;
    memcpy(ace + 2, &size, 2);
    memcpy(ace + 4, &mask, 4);
    memcpy(&aces, acl + 4, 2);
    aces++;
    memcpy(acl + 4, &aces, 2);
    return at + size;
}

/*
 * A self-relative descriptor in one malloc'd block: owner S-1-22-1-<uid>, group S-1-22-2-<gid>, and a
 * DACL that grants the owner, the group and Everyone (S-1-1-0) what the u, g and o mode bits allow.
 */
static SD_RELATIVE *build_security_descriptor(const struct stat *st, size_t *size)
{
    uint8_t *b = calloc(1, 160);
    SD_RELATIVE *sd = (SD_RELATIVE *)b;
    sd->Revision = 1;
    sd->Control = SE_SELF_RELATIVE | SE_DACL_PRESENT;
    sd->Owner = sizeof(SD_RELATIVE);
    sd->Group = sd->Owner + write_sid(b + sd->Owner, 22, 2, 1, st->st_uid);
    sd->Dacl = sd->Group + write_sid(b + sd->Group, 22, 2, 2, st->st_gid);
    uint8_t *acl = b + sd->Dacl;
    size_t at = 8;
    at = write_ace(acl, at, st->st_mode >> 6 & 7, 22, 2, 1, st->st_uid);
    at = write_ace(acl, at, st->st_mode >> 3 & 7, 22, 2, 2, st->st_gid);
    at = write_ace(acl, at, st->st_mode & 7, 1, 1, 0, 0);
    uint16_t aclsize = at;
    acl[0] = 2; /* ACL_REVISION */
    memcpy(acl + 2, &aclsize, 2);
    *size = sd->Dacl + at;
    return sd;
}
