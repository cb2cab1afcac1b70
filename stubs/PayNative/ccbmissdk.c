/* Stand-in for the bank's MIS SDK UnionDLL\CCBMisSdk.dll, used by the JH2 provider, with the stand-in scheme of
 * paynative.h (the gateway stand-in, stubs/PayGateway/Providers/Jh2.cs, does the other side):
 *   CCBMisSdk_PPKeyGen(priv, cap, pub, cap)   key pair: x and y = g^x as 16 hex digits each
 *   CCBMisSdk_KeyDecrypt(cipherKey, priv, out, cap)   hex(seal(work key, y)) from the gateway -> the work key
 *   CCBMisSdk_KeySign(data, priv, out, cap)   hex(sign(data, x)), 32 hex digits
 *   CCBMisSdk_DataEncrypt(data, workKey, out, cap) / CCBMisSdk_DataDecrypt   hex(box(data, work key))
 *   CCBMisSdk_DataSign(data, workKey, out, cap)   hex(HMAC-SHA256(work key, data)), 64 hex digits
 * Return 0 on success, -1 bad argument, -2 output buffer too small, -3 cipher text does not open. */
#include "paynative.h"

static int put(char *out, int cap, const char *s)
{
    if (!out || cap <= 0) return -1;
    if ((int)strlen(s) >= cap) { out[0] = 0; return -2; }
    strcpy(out, s);
    return 0;
}

static int put_hex(char *out, int cap, const unsigned char *b, size_t n)
{
    char *h = malloc(2 * n + 1);
    int rc;
    pn_hex(b, n, h);
    rc = put(out, cap, h);
    free(h);
    return rc;
}

PN_EXPORT PN_STDCALL int CCBMisSdk_PPKeyGen(char *priv, int cap1, char *pub, int cap2)
{
    char xs[17], ys[17];
    uint64_t x = pn_random_exp();
    pn_key_hex(x, xs);
    pn_key_hex(pn_powmod(PN_G, x), ys);
    if (put(priv, cap1, xs) || put(pub, cap2, ys)) return -2;
    return 0;
}

PN_EXPORT PN_STDCALL int CCBMisSdk_KeyDecrypt(const char *cipherKey, const char *priv, char *out, int cap)
{
    uint64_t x = pn_parse_key(priv);
    size_t n = cipherKey ? strlen(cipherKey) / 2 : 0;
    unsigned char *b;
    long len;
    int rc;
    if (!x || !n) return -1;
    b = malloc(n + 1);
    if (pn_unhex(cipherKey, b, n) != (int)n || (len = pn_open(x, b, n)) < 0) { free(b); return -3; }
    b[len] = 0;
    rc = put(out, cap, (char *)b);
    free(b);
    return rc;
}

PN_EXPORT PN_STDCALL int CCBMisSdk_KeySign(const char *data, const char *priv, char *out, int cap)
{
    unsigned char sig[16];
    uint64_t x = pn_parse_key(priv);
    if (!x || !data) return -1;
    pn_sign(x, (const unsigned char *)data, strlen(data), sig);
    return put_hex(out, cap, sig, 16);
}

PN_EXPORT PN_STDCALL int CCBMisSdk_DataEncrypt(const char *data, const char *key, char *out, int cap)
{
    unsigned char K[32], *b;
    size_t n;
    int rc;
    if (!data || !key || !*key) return -1;
    n = strlen(data);
    pn_sha256(key, strlen(key), K);
    b = malloc(n + 24);
    n = pn_box_k(K, (const unsigned char *)data, n, b);
    rc = put_hex(out, cap, b, n);
    free(b);
    return rc;
}

PN_EXPORT PN_STDCALL int CCBMisSdk_DataDecrypt(const char *cipher, const char *key, char *out, int cap)
{
    unsigned char K[32], *b;
    size_t n = cipher ? strlen(cipher) / 2 : 0;
    long len;
    int rc;
    if (!n || !key || !*key) return -1;
    pn_sha256(key, strlen(key), K);
    b = malloc(n + 1);
    if (pn_unhex(cipher, b, n) != (int)n || (len = pn_unbox_k(K, b, n)) < 0) { free(b); return -3; }
    b[len] = 0;
    rc = put(out, cap, (char *)b);
    free(b);
    return rc;
}

PN_EXPORT PN_STDCALL int CCBMisSdk_DataSign(const char *data, const char *key, char *out, int cap)
{
    unsigned char mac[32];
    if (!data || !key || !*key) return -1;
    pn_hmac((const unsigned char *)key, strlen(key), (const unsigned char *)data, strlen(data), mac);
    return put_hex(out, cap, mac, 32);
}
