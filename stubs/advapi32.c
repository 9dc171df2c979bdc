/*
 * Stand-in for Windows' advapi32.dll, for running the scanner under Mono on Linux: Windows' logon and
 * its file security calls, answered from the local files' owners and mode bits. Built as
 * libadvapi32.so (and libadvapi32.DLL.so for ScanPerm's "advapi32.DLL"). Not part of the scanner.
 */
#include <grp.h>
#include <pwd.h>
#include <stdio.h>
#include <unistd.h>
#include "win32.h"

#define LOGON32_LOGON_NEW_CREDENTIALS 9
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NONE_MAPPED 1332

/* NEW_CREDENTIALS keeps the caller's local identity: the token is the process's effective uid. */
int LogonUserA(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    if (type != LOGON32_LOGON_NEW_CREDENTIALS) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = geteuid();
    return 1;
}

static uint32_t win32_error(int err)
{
    return err == ENOENT ? ERROR_FILE_NOT_FOUND : err == ENOTDIR ? ERROR_PATH_NOT_FOUND : ERROR_ACCESS_DENIED;
}

uint32_t GetNamedSecurityInfoW(const uint16_t *name, int type, uint32_t info, void **owner, void **group, void **dacl,
                               void **sacl, void **descriptor)
{
    struct stat st;
    char *path = local_path(name);
    int failed = stat(path, &st);
    int err = errno;
    free(path);
    if (failed)
        return win32_error(err);
    size_t size;
    SD_RELATIVE *sd = build_security_descriptor(&st, &size);
    if (!(info & OWNER_SECURITY_INFORMATION))
        sd->Owner = 0;
    if (!(info & GROUP_SECURITY_INFORMATION))
        sd->Group = 0;
    if (!(info & DACL_SECURITY_INFORMATION)) {
        sd->Dacl = 0;
        sd->Control &= ~SE_DACL_PRESENT;
    }
    if (owner)
        *owner = sd->Owner ? (uint8_t *)sd + sd->Owner : NULL;
    if (group)
        *group = sd->Group ? (uint8_t *)sd + sd->Group : NULL;
    if (dacl)
        *dacl = sd->Dacl ? (uint8_t *)sd + sd->Dacl : NULL;
    if (sacl)
        *sacl = NULL;
    if (descriptor)
        *descriptor = sd;
    else
        free(sd);
    return 0;
}

/* The SID at p as SDDL writes it: Everyone is WD, any other S-1-... */
static size_t sid_to_string(const uint8_t *p, char *out)
{
    uint64_t authority = 0;
    for (int i = 2; i < 8; i++)
        authority = authority << 8 | p[i];
    uint32_t sub;
    memcpy(&sub, p + 8, 4);
    if (authority == 1 && p[1] == 1 && sub == 0)
        return sprintf(out, "WD");
    size_t n = sprintf(out, "S-%u-%llu", p[0], (unsigned long long)authority);
    for (int i = 0; i < p[1]; i++) {
        memcpy(&sub, p + 8 + 4 * i, 4);
        n += sprintf(out + n, "-%u", sub);
    }
    return n;
}

int ConvertSecurityDescriptorToStringSecurityDescriptorA(const void *descriptor, uint32_t revision, uint32_t info,
                                                         char **out, int32_t *length)
{
    const uint8_t *b = descriptor;
    const SD_RELATIVE *sd = descriptor;
    uint16_t aclsize = 0, aces = 0;
    if ((info & DACL_SECURITY_INFORMATION) && sd->Dacl) {
        memcpy(&aclsize, b + sd->Dacl + 2, 2);
        memcpy(&aces, b + sd->Dacl + 4, 2);
    }
    /* each SID is at most 8 + 15 * 11 characters, each ACE's text at most its SID's and 24 more */
    char *s = malloc(2 * 200 + 8 + aces * 224), *p = s;
    if ((info & OWNER_SECURITY_INFORMATION) && sd->Owner)
        p += sprintf(p, "O:"), p += sid_to_string(b + sd->Owner, p);
    if ((info & GROUP_SECURITY_INFORMATION) && sd->Group)
        p += sprintf(p, "G:"), p += sid_to_string(b + sd->Group, p);
    if ((info & DACL_SECURITY_INFORMATION) && (sd->Control & SE_DACL_PRESENT)) {
        p += sprintf(p, "D:%s", sd->Control & SE_DACL_PROTECTED ? "P" : "");
        const uint8_t *ace = b + sd->Dacl + 8;
        for (int i = 0; i < aces; i++) {
            uint16_t size;
            uint32_t mask;
            memcpy(&size, ace + 2, 2);
            memcpy(&mask, ace + 4, 4);
            p += sprintf(p, "(%s;%s%s%s%s%s;%#x;;;", ace[0] == 1 ? "D" : "A", ace[1] & 1 ? "OI" : "", ace[1] & 2 ? "CI" : "",
                         ace[1] & 4 ? "NP" : "", ace[1] & 8 ? "IO" : "", ace[1] & 0x10 ? "ID" : "", mask);
            p += sid_to_string(ace + 8, p);
            p += sprintf(p, ")");
            ace += size;
        }
    }
    *out = s;
    if (length)
        *length = p - s + 1;
    return 1;
}

int LookupAccountSidW(const uint16_t *system, const uint8_t *sid, uint16_t *name, uint32_t *cchName, uint16_t *domain,
                      uint32_t *cchDomain, int *use)
{
    char buf[4096], account[256];
    const char *dom;
    uint32_t sub0, id = 0;
    memcpy(&sub0, sid + 8, 4);
    if (sid[1] == 2)
        memcpy(&id, sid + 12, 4);
    if (sid[7] == 1 && sid[1] == 1 && sub0 == 0) {
        strcpy(account, "Everyone");
        dom = "";
        *use = 5; /* SidTypeWellKnownGroup */
    } else if (sid[7] == 22 && sid[1] == 2 && sub0 == 1) {
        struct passwd pw, *found = NULL;
        if (getpwuid_r(id, &pw, buf, sizeof buf, &found) || !found)
            goto none;
        snprintf(account, sizeof account, "%s", pw.pw_name);
        dom = "Unix User";
        *use = 1; /* SidTypeUser */
    } else if (sid[7] == 22 && sid[1] == 2 && sub0 == 2) {
        struct group gr, *found = NULL;
        if (getgrgid_r(id, &gr, buf, sizeof buf, &found) || !found)
            goto none;
        snprintf(account, sizeof account, "%s", gr.gr_name);
        dom = "Unix Group";
        *use = 2; /* SidTypeGroup */
    } else
        goto none;
    uint32_t needName = utf8_to_utf16(account, NULL) + 1, needDomain = utf8_to_utf16(dom, NULL) + 1;
    if (*cchName < needName || *cchDomain < needDomain) {
        *cchName = needName;
        *cchDomain = needDomain;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    *cchName = utf8_to_utf16(account, name);
    *cchDomain = utf8_to_utf16(dom, domain);
    return 1;
none:
    errno = ERROR_NONE_MAPPED;
    return 0;
}
