/* Part of the Windows CE stand-in: turns the UTF-8 strings of Linux into the UTF-16LE strings
 * that the device's calls hand back, through glibc's iconv. */
#include <iconv.h>
#include <stdint.h>
#include <string.h>

/* Writes at most max units, the closing null among them; returns the count before that null. */
static int ToUtf16(const char *text, uint16_t *out, int max)
{
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)text, *next = (char *)out;
    size_t inLeft = strlen(text), outLeft = (size_t)(max - 1) * 2;
    int count;

    if (cd == (iconv_t)-1)
        return 0;
    iconv(cd, &in, &inLeft, &next, &outLeft);
    iconv_close(cd);
    count = (int)((next - (char *)out) / 2);
    out[count] = 0;
    return count;
}
