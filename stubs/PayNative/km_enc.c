/* Stand-in for the POS's string cipher library UnionDLL\km_enc.dll (KmEncHelpApi), used by the cash-register
 * control calls in XddReport. EncString/DecString, EncString3 and DecString2 are three reversible ciphers
 * (pn_kmenc in paynative.h; xddpaycontrol.c reads EncString3 text and answers in what DecString2 reads).
 * Each returns 0 and a malloc'd NUL-terminated result in *out with its length in *size (free with FreeMemory),
 * or -1 with *out = NULL when the input does not decode. */
#include "paynative.h"

static int64_t run(const char *label, const char *in, int decrypt, char **out, uint32_t *size)
{
    *out = in ? pn_kmenc(label, in, decrypt) : NULL;
    *size = *out ? (uint32_t)strlen(*out) : 0;
    return *out ? 0 : -1;
}

PN_EXPORT int64_t EncString(const char *in, char **out, uint32_t *size) { return run("1", in, 0, out, size); }
PN_EXPORT int64_t DecString(const char *in, char **out, uint32_t *size) { return run("1", in, 1, out, size); }
PN_EXPORT int64_t EncString3(const char *in, char **out, uint32_t *size) { return run("3", in, 0, out, size); }
PN_EXPORT int64_t DecString2(const char *in, char **out, uint32_t *size) { return run("2", in, 1, out, size); }
PN_EXPORT int64_t FreeMemory(void *p) { free(p); return 0; }
