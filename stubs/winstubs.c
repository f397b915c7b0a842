/*
 * Stand-in for the two Windows runtime functions that jp2lib calls and Linux lacks:
 * fopen_s (the C runtime) and WideCharToMultiByte (KERNEL32). Built into libwinstubs.so
 * by src/jp2lib.csproj. Every code page is taken as UTF-8, the multibyte text of this machine.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>

int fopen_s(FILE **file, const char *fileName, const char *mode)
{
    if (file == NULL || fileName == NULL || mode == NULL)
        return EINVAL;
    *file = fopen(fileName, mode);
    return *file == NULL ? errno : 0;
}

/* UTF-16 to UTF-8. A wideLength of -1 converts up to and including the terminating zero.
   With multiByteLength 0 it returns the size needed; otherwise the bytes written, or 0 when
   the buffer is too small. An unpaired surrogate becomes U+FFFD. */
int WideCharToMultiByte(uint32_t codePage, uint32_t flags, const uint16_t *wideText, int wideLength,
                        char *multiByteText, int multiByteLength, const char *defaultChar,
                        int *usedDefaultChar)
{
    int i, n, count = 0;
    if (wideText == NULL || wideLength == 0 || multiByteLength < 0)
        return 0;
    if (wideLength < 0) {
        wideLength = 0;
        while (wideText[wideLength++] != 0)
            ;
    }
    if (usedDefaultChar != NULL)
        *usedDefaultChar = 0;
    for (i = 0; i < wideLength; i++) {
        uint32_t c = wideText[i];
        unsigned char bytes[4];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < wideLength
            && wideText[i + 1] >= 0xDC00 && wideText[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (wideText[++i] - 0xDC00);
        } else if (c >= 0xD800 && c <= 0xDFFF) {
            c = 0xFFFD;
        }
        if (c < 0x80) {
            bytes[0] = (unsigned char)c;
            n = 1;
        } else if (c < 0x800) {
            bytes[0] = (unsigned char)(0xC0 | (c >> 6));
            bytes[1] = (unsigned char)(0x80 | (c & 0x3F));
            n = 2;
        } else if (c < 0x10000) {
            bytes[0] = (unsigned char)(0xE0 | (c >> 12));
            bytes[1] = (unsigned char)(0x80 | ((c >> 6) & 0x3F));
            bytes[2] = (unsigned char)(0x80 | (c & 0x3F));
            n = 3;
        } else {
            bytes[0] = (unsigned char)(0xF0 | (c >> 18));
            bytes[1] = (unsigned char)(0x80 | ((c >> 12) & 0x3F));
            bytes[2] = (unsigned char)(0x80 | ((c >> 6) & 0x3F));
            bytes[3] = (unsigned char)(0x80 | (c & 0x3F));
            n = 4;
        }
        if (multiByteLength != 0) {
            int k;
            if (count + n > multiByteLength)
                return 0;
            for (k = 0; k < n; k++)
                multiByteText[count + k] = (char)bytes[k];
        }
        count += n;
    }
    return count;
}
