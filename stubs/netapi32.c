/*
 * Stand-in for Windows' Netapi32.dll, for running the scanner under Mono on Linux: the file server's
 * share \\SERVER\SHARE is the local folder //SERVER/SHARE, and its security descriptor is that
 * folder's, built from its owner and mode bits. Built as libNetapi32.so. Not part of the scanner.
 */
#include <stdio.h>
#include "win32.h"

#define ERROR_INVALID_LEVEL 124
#define NERR_NetNameNotFound 2310
#define STYPE_DISKTREE 0

typedef struct {
    uint16_t *netname;
    uint32_t type;
    uint16_t *remark;
    uint32_t permissions;
    int32_t max_uses;
    int32_t current_uses;
    uint16_t *path;
    uint16_t *passwd;
    uint32_t reserved;
    void *security_descriptor;
} SHARE_INFO_502;

/* One block: the SHARE_INFO_502, its strings and the folder's descriptor; NetApiBufferFree frees it. */
uint32_t NetShareGetInfo(const uint16_t *server, const uint16_t *share, uint32_t level, void **buf)
{
    *buf = NULL;
    if (level != 502)
        return ERROR_INVALID_LEVEL;
    char *host = utf16_to_utf8(server), *name = utf16_to_utf8(share);
    char *path = malloc(strlen(host) + strlen(name) + 4);
    sprintf(path, "//%s/%s", host, name);
    free(host);
    free(name);
    struct stat st;
    if (stat(path, &st) || !S_ISDIR(st.st_mode)) {
        free(path);
        return NERR_NetNameNotFound;
    }
    size_t sdsize, pathlen = utf8_to_utf16(path, NULL), sharelen = 0;
    while (share[sharelen])
        sharelen++;
    SD_RELATIVE *sd = build_security_descriptor(&st, &sdsize);
    size_t strings = (sharelen + 1 + 1 + pathlen + 1) * 2;
    size_t sdat = (sizeof(SHARE_INFO_502) + strings + 7) & ~(size_t)7;
    SHARE_INFO_502 *info = calloc(1, sdat + sdsize);
    uint16_t *text = (uint16_t *)(info + 1);
    info->netname = memcpy(text, share, (sharelen + 1) * 2);
    info->remark = text + sharelen + 1; /* empty */
    info->type = STYPE_DISKTREE;
    info->max_uses = -1;
    info->path = info->remark + 1;
    utf8_to_utf16(path, info->path);
    info->security_descriptor = memcpy((uint8_t *)info + sdat, sd, sdsize);
    free(sd);
    free(path);
    *buf = info;
    return 0;
}

uint32_t NetApiBufferFree(void *buf)
{
    free(buf);
    return 0;
}
