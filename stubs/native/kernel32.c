/*
 * Stand-in for kernel32's GetBinaryType, which the game scanner imports: reads the PE header of
 * the file and tells a 32-bit from a 64-bit Windows executable. A Windows path's backslashes are
 * taken as separators.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCS_32BIT_BINARY 0
#define SCS_64BIT_BINARY 6

/* False for a file that is missing or not a Windows executable. */
int GetBinaryType(const char *applicationName, uint32_t *binaryType)
{
    char *path = strdup(applicationName);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    FILE *file = fopen(path, "rb");
    free(path);
    if (file == NULL)
        return 0;

    int found = 0;
    unsigned char dos[64], pe[26];
    if (fread(dos, 1, sizeof dos, file) == sizeof dos && dos[0] == 'M' && dos[1] == 'Z')
    {
        long peOffset = dos[60] | dos[61] << 8 | dos[62] << 16 | (long)dos[63] << 24;
        if (fseek(file, peOffset, SEEK_SET) == 0 && fread(pe, 1, sizeof pe, file) == sizeof pe && memcmp(pe, "PE\0\0", 4) == 0)
        {
            /* The optional header's magic follows the 4-byte signature and the 20-byte file header. */
            int magic = pe[24] | pe[25] << 8;
            if (magic == 0x10B || magic == 0x20B)
            {
                *binaryType = magic == 0x20B ? SCS_64BIT_BINARY : SCS_32BIT_BINARY;
                found = 1;
            }
        }
    }
    fclose(file);
    return found;
}
