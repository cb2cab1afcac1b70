/* Stand-in for the POS's UnionDLL\StringHelper_un.dll: StringCopy(dest, destSize, src, srcSize) copies the
 * cash-register control's reply (src, an address the control handed out) into the caller's buffer,
 * at most destSize - 1 bytes and a terminating NUL; returns the number of bytes copied. */
#include "paynative.h"

PN_EXPORT PN_STDCALL int64_t StringCopy(char *dest, int32_t destSize, const char *src, int32_t srcSize)
{
    int32_t n = srcSize;
    if (!dest || destSize <= 0) return 0;
    if (!src || n < 0) n = 0;
    if (n > destSize - 1) n = destSize - 1;
    memcpy(dest, src, (size_t)n);
    dest[n] = 0;
    return n;
}
