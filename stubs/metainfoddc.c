/*
 * Stand-in for MetaInfoDDC.dll, the classification library that the scanner asks for a file's
 * sensitive content, for running it under Mono on Linux. Built as libMetaInfoDDC.so. Not part of
 * the scanner. A file's classification stream <path>:<stream> is, on Linux, the file of that name
 * beside it: line 1 the file type, line 2 the info types, line 3 the risk level, line 4 the
 * monetary value.
 */
#include <stdio.h>
#include "win32.h"

/* Returns lines 1 and 2 of the stream joined with "\n" as a BSTR ("" when there is none), and sets
   the risk level and the monetary value from lines 3 and 4 (0 where absent). */
uint16_t *GetSensitiveInfo(const uint16_t *fileName, int classificationType, int *riskLevel, int *monetaryValue)
{
    char line[4][4096] = {{0}};
    int lines = 0;
    char *path = local_path(fileName);
    FILE *f = fopen(path, "r");
    free(path);
    if (f) {
        while (lines < 4 && fgets(line[lines], sizeof line[lines], f)) {
            line[lines][strcspn(line[lines], "\r\n")] = 0;
            lines++;
        }
        fclose(f);
    }
    *riskLevel = atoi(line[2]);
    *monetaryValue = atoi(line[3]);
    char text[2 * 4096 + 2];
    snprintf(text, sizeof text, "%s%s%s", line[0], lines > 1 ? "\n" : "", line[1]);
    size_t units = utf8_to_utf16(text, NULL);
    uint8_t *bstr = malloc(4 + units * 2 + 2);
    uint32_t bytes = units * 2;
    memcpy(bstr, &bytes, 4);
    utf8_to_utf16(text, (uint16_t *)(bstr + 4));
    return (uint16_t *)(bstr + 4);
}
