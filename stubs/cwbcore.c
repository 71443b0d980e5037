/* Stand-in for the host client's cwbcore.dll, which is not on this machine: only the install-path
 * call that Fixmp imports by ordinal (#3031). Off Windows Mono looks the ordinal up as a symbol
 * name, so the symbol is named "#3031". The install path is read from the environment variable
 * CWB_INSTALL_PATH and written to the caller's buffer as UTF-16 with a terminating zero.
 * Returns 0; 1 when the variable is unset, empty or not UTF-8; 2 when the buffer is too small,
 * with *bufSize set to the number of characters needed. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

unsigned int cwbAD_GetInstallPath(uint16_t *caPath, unsigned int *bufSize) __asm__("\"#3031\"");

unsigned int cwbAD_GetInstallPath(uint16_t *caPath, unsigned int *bufSize)
{
    char *path = getenv("CWB_INSTALL_PATH");
    if (path == NULL || *path == '\0')
        return 1;

    size_t inLeft = strlen(path), outLeft = inLeft * 2;
    char *wide = malloc(outLeft), *out = wide;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    size_t converted = iconv(cd, &path, &inLeft, &out, &outLeft);
    iconv_close(cd);

    unsigned int rc = 0, needed = (out - wide) / 2 + 1;
    if (converted == (size_t)-1)
        rc = 1;
    else if (needed > *bufSize)
    {
        *bufSize = needed;
        rc = 2;
    }
    else
    {
        memcpy(caPath, wide, out - wide);
        caPath[needed - 1] = 0;
    }
    free(wide);
    return rc;
}
