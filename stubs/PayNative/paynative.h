/* Shared helpers of the payment-device stand-ins in stubs/PayNative (included by each .c, not a vendor header):
 * state folder, small JSON field reader, hex/base64, SHA-256/HMAC and the stand-in crypto scheme.
 *
 * Stand-in crypto scheme (the same is written in C# in stubs/PayGateway/Providers/NativeScheme.cs):
 *   group        p = 2^61-1, g = 37; private key x (1 < x < p-1), public key y = g^x mod p, both as 16 hex digits
 *   hash H       SHA-256
 *   sign(m, x)   k random, r = g^k, e = first 8 bytes of H(be64(r) || m) mod (p-1), s = k - x*e mod (p-1);
 *                signature = be64(e) || be64(s); verify: r' = g^s * y^e, e == H(be64(r') || m)
 *   seal(m, y)   k random, c1 = g^k, K = H("PAYSTUB" || be64(y^k)), nonce 8 random bytes,
 *                ct = m XOR stream(K, nonce), tag = first 16 bytes of HMAC(K, nonce || ct); out = be64(c1) || nonce || ct || tag
 *                open(out, x): K = H("PAYSTUB" || be64(c1^x)), check the tag, XOR back
 *   stream(K,n)  blocks H(K || n || be32(i)), i = 0, 1, ...
 *   box(m, key)  symmetric: K = H(key bytes), out = nonce || ct || tag as in seal (no c1)
 * It is a toy (61-bit group): it lets the stand-ins and the gateway really sign, check, encrypt and decrypt, no more. */
#ifndef PAYNATIVE_H
#define PAYNATIVE_H
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <time.h>
#include <dlfcn.h>

#define PN_EXPORT __attribute__((visibility("default")))
/* the code declares CallingConvention.StdCall for most entry points: that only differs from cdecl on 32-bit x86 */
#if defined(__i386__)
#define PN_STDCALL __attribute__((stdcall))
#else
#define PN_STDCALL
#endif

/* ---------- folder of this library (state files and receipts are kept beside the driver) ---------- */
static __attribute__((unused)) void pn_path(char *out, size_t n, const char *name)
{
    Dl_info info;
    const char *env = getenv("PAYNATIVE_DIR");
    if (env && *env) { snprintf(out, n, "%s/%s", env, name); return; }
    if (dladdr((void *)pn_path, &info) && info.dli_fname && strchr(info.dli_fname, '/')) {
        const char *slash = strrchr(info.dli_fname, '/');
        snprintf(out, n, "%.*s/%s", (int)(slash - info.dli_fname), info.dli_fname, name);
    } else snprintf(out, n, "%s", name);
}

/* ---------- JSON: value of "key" in a flat object (string or bare token); 1 if found ---------- */
static __attribute__((unused)) int pn_json_get(const char *json, const char *key, char *out, size_t n)
{
    char pat[128];
    const char *p = json;
    snprintf(pat, sizeof pat, "\"%s\"", key);
    out[0] = 0;
    while ((p = strstr(p, pat)) != NULL) {
        const char *q = p + strlen(pat);
        while (*q == ' ' || *q == '\t' || *q == '\r' || *q == '\n') q++;
        if (*q != ':') { p = q; continue; }
        q++;
        while (*q == ' ' || *q == '\t' || *q == '\r' || *q == '\n') q++;
        size_t i = 0;
        if (*q == '"') {
            q++;
            while (*q && *q != '"' && i + 1 < n) {
                if (*q == '\\' && q[1]) q++;
                out[i++] = *q++;
            }
        } else {
            while (*q && *q != ',' && *q != '}' && *q != ' ' && i + 1 < n) out[i++] = *q++;
        }
        out[i] = 0;
        return 1;
    }
    return 0;
}

/* ---------- hex / base64 ---------- */
static __attribute__((unused)) void pn_hex(const unsigned char *b, size_t n, char *out)
{
    static const char d[] = "0123456789abcdef";
    for (size_t i = 0; i < n; i++) { out[2 * i] = d[b[i] >> 4]; out[2 * i + 1] = d[b[i] & 15]; }
    out[2 * n] = 0;
}

static __attribute__((unused)) int pn_unhex(const char *s, unsigned char *out, size_t max)
{
    size_t n = strlen(s);
    if (n % 2 || n / 2 > max) return -1;
    for (size_t i = 0; i < n / 2; i++) {
        unsigned v = 0;
        for (int k = 0; k < 2; k++) {
            char c = s[2 * i + k];
            v <<= 4;
            if (c >= '0' && c <= '9') v |= c - '0';
            else if (c >= 'a' && c <= 'f') v |= c - 'a' + 10;
            else if (c >= 'A' && c <= 'F') v |= c - 'A' + 10;
            else return -1;
        }
        out[i] = (unsigned char)v;
    }
    return (int)(n / 2);
}

static const char pn_b64c[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static __attribute__((unused)) char *pn_b64(const unsigned char *b, size_t n)
{
    char *out = malloc(4 * ((n + 2) / 3) + 1), *o = out;
    for (size_t i = 0; i < n; i += 3) {
        unsigned v = b[i] << 16 | (i + 1 < n ? b[i + 1] << 8 : 0) | (i + 2 < n ? b[i + 2] : 0);
        *o++ = pn_b64c[v >> 18 & 63];
        *o++ = pn_b64c[v >> 12 & 63];
        *o++ = i + 1 < n ? pn_b64c[v >> 6 & 63] : '=';
        *o++ = i + 2 < n ? pn_b64c[v & 63] : '=';
    }
    *o = 0;
    return out;
}

static __attribute__((unused)) unsigned char *pn_unb64(const char *s, size_t *len)
{
    size_t n = strlen(s), o = 0;
    unsigned v = 0;
    int bits = 0;
    unsigned char *out = malloc(n * 3 / 4 + 3);
    for (size_t i = 0; i < n; i++) {
        const char *c = strchr(pn_b64c, s[i]);
        if (s[i] == '=' || s[i] == '\r' || s[i] == '\n') continue;
        if (!c || !s[i]) { free(out); return NULL; }
        v = v << 6 | (unsigned)(c - pn_b64c);
        bits += 6;
        if (bits >= 8) { bits -= 8; out[o++] = (unsigned char)(v >> bits); }
    }
    *len = o;
    return out;
}

/* ---------- SHA-256 / HMAC ---------- */
typedef struct { uint32_t h[8]; unsigned char buf[64]; uint64_t len; size_t used; } pn_sha;

static const uint32_t pn_k[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,
    0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
    0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,
    0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
    0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,
    0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2 };

#define PN_ROR(x, n) ((x) >> (n) | (x) << (32 - (n)))

static __attribute__((unused)) void pn_sha_block(pn_sha *c, const unsigned char *p)
{
    uint32_t w[64], a, b, d, e, f, g, h, cc, t1, t2;
    for (int i = 0; i < 16; i++) w[i] = (uint32_t)p[4 * i] << 24 | p[4 * i + 1] << 16 | p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = (PN_ROR(w[i - 2], 17) ^ PN_ROR(w[i - 2], 19) ^ w[i - 2] >> 10) + w[i - 7] + (PN_ROR(w[i - 15], 7) ^ PN_ROR(w[i - 15], 18) ^ w[i - 15] >> 3) + w[i - 16];
    a = c->h[0]; b = c->h[1]; cc = c->h[2]; d = c->h[3]; e = c->h[4]; f = c->h[5]; g = c->h[6]; h = c->h[7];
    for (int i = 0; i < 64; i++) {
        t1 = h + (PN_ROR(e, 6) ^ PN_ROR(e, 11) ^ PN_ROR(e, 25)) + ((e & f) ^ (~e & g)) + pn_k[i] + w[i];
        t2 = (PN_ROR(a, 2) ^ PN_ROR(a, 13) ^ PN_ROR(a, 22)) + ((a & b) ^ (a & cc) ^ (b & cc));
        h = g; g = f; f = e; e = d + t1; d = cc; cc = b; b = a; a = t1 + t2;
    }
    c->h[0] += a; c->h[1] += b; c->h[2] += cc; c->h[3] += d; c->h[4] += e; c->h[5] += f; c->h[6] += g; c->h[7] += h;
}

static __attribute__((unused)) void pn_sha_init(pn_sha *c)
{
    static const uint32_t iv[8] = { 0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19 };
    memcpy(c->h, iv, sizeof iv);
    c->len = 0;
    c->used = 0;
}

static __attribute__((unused)) void pn_sha_add(pn_sha *c, const void *data, size_t n)
{
    const unsigned char *p = data;
    c->len += n;
    while (n--) {
        c->buf[c->used++] = *p++;
        if (c->used == 64) { pn_sha_block(c, c->buf); c->used = 0; }
    }
}

static __attribute__((unused)) void pn_sha_end(pn_sha *c, unsigned char out[32])
{
    uint64_t bits = c->len * 8;
    unsigned char pad = 0x80, zero = 0, l[8];
    pn_sha_add(c, &pad, 1);
    while (c->used != 56) pn_sha_add(c, &zero, 1);
    for (int i = 0; i < 8; i++) l[i] = (unsigned char)(bits >> (56 - 8 * i));
    pn_sha_add(c, l, 8);
    for (int i = 0; i < 8; i++) { out[4 * i] = c->h[i] >> 24; out[4 * i + 1] = c->h[i] >> 16; out[4 * i + 2] = c->h[i] >> 8; out[4 * i + 3] = c->h[i]; }
}

static __attribute__((unused)) void pn_sha256(const void *data, size_t n, unsigned char out[32])
{
    pn_sha c;
    pn_sha_init(&c);
    pn_sha_add(&c, data, n);
    pn_sha_end(&c, out);
}

static __attribute__((unused)) void pn_hmac(const unsigned char *key, size_t kn, const unsigned char *data, size_t n, unsigned char out[32])
{
    unsigned char k[64] = { 0 }, pad[64], inner[32];
    pn_sha c;
    if (kn > 64) pn_sha256(key, kn, k); else memcpy(k, key, kn);
    for (int i = 0; i < 64; i++) pad[i] = k[i] ^ 0x36;
    pn_sha_init(&c); pn_sha_add(&c, pad, 64); pn_sha_add(&c, data, n); pn_sha_end(&c, inner);
    for (int i = 0; i < 64; i++) pad[i] = k[i] ^ 0x5c;
    pn_sha_init(&c); pn_sha_add(&c, pad, 64); pn_sha_add(&c, inner, 32); pn_sha_end(&c, out);
}

/* ---------- group mod p = 2^61-1 ---------- */
#define PN_P 0x1FFFFFFFFFFFFFFFULL
#define PN_G 37ULL

static __attribute__((unused)) uint64_t pn_mulmod(uint64_t a, uint64_t b, uint64_t m)
{
    uint64_t r = 0;
    a %= m;
    while (b) {
        if (b & 1) { r += a; if (r >= m) r -= m; }
        a += a; if (a >= m) a -= m;
        b >>= 1;
    }
    return r;
}

static __attribute__((unused)) uint64_t pn_powmod(uint64_t b, uint64_t e)
{
    uint64_t r = 1;
    b %= PN_P;
    while (e) {
        if (e & 1) r = pn_mulmod(r, b, PN_P);
        b = pn_mulmod(b, b, PN_P);
        e >>= 1;
    }
    return r;
}

static __attribute__((unused)) void pn_random(void *out, size_t n)
{
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f || fread(out, 1, n, f) != n) {
        unsigned char *p = out;
        srand((unsigned)time(NULL) ^ (unsigned)(uintptr_t)out);
        for (size_t i = 0; i < n; i++) p[i] = (unsigned char)rand();
    }
    if (f) fclose(f);
}

static __attribute__((unused)) uint64_t pn_random_exp(void)
{
    uint64_t k;
    pn_random(&k, sizeof k);
    return k % (PN_P - 3) + 2;
}

static __attribute__((unused)) void pn_be64(uint64_t v, unsigned char out[8])
{
    for (int i = 0; i < 8; i++) out[i] = (unsigned char)(v >> (56 - 8 * i));
}

static __attribute__((unused)) uint64_t pn_rd64(const unsigned char *p)
{
    uint64_t v = 0;
    for (int i = 0; i < 8; i++) v = v << 8 | p[i];
    return v;
}

static __attribute__((unused)) uint64_t pn_parse_key(const char *hex)
{
    unsigned char b[8];
    if (!hex || strlen(hex) != 16 || pn_unhex(hex, b, 8) != 8) return 0;
    return pn_rd64(b);
}

static __attribute__((unused)) void pn_key_hex(uint64_t v, char out[17])
{
    unsigned char b[8];
    pn_be64(v, b);
    pn_hex(b, 8, out);
}

static __attribute__((unused)) uint64_t pn_challenge(uint64_t r, const unsigned char *m, size_t n)
{
    unsigned char rb[8], h[32];
    pn_sha c;
    pn_be64(r, rb);
    pn_sha_init(&c); pn_sha_add(&c, rb, 8); pn_sha_add(&c, m, n); pn_sha_end(&c, h);
    return pn_rd64(h) % (PN_P - 1);
}

/* signature: 16 bytes */
static __attribute__((unused)) void pn_sign(uint64_t x, const unsigned char *m, size_t n, unsigned char sig[16])
{
    uint64_t k = pn_random_exp(), e = pn_challenge(pn_powmod(PN_G, k), m, n);
    uint64_t xe = pn_mulmod(x, e, PN_P - 1);
    uint64_t s = k >= xe ? k - xe : k + (PN_P - 1) - xe;
    pn_be64(e, sig);
    pn_be64(s, sig + 8);
}

static __attribute__((unused)) int pn_verify(uint64_t y, const unsigned char *m, size_t n, const unsigned char sig[16])
{
    uint64_t e = pn_rd64(sig), s = pn_rd64(sig + 8);
    uint64_t r = pn_mulmod(pn_powmod(PN_G, s), pn_powmod(y, e), PN_P);
    return y != 0 && pn_challenge(r, m, n) == e;
}

static __attribute__((unused)) void pn_stream(const unsigned char K[32], const unsigned char nonce[8], unsigned char *data, size_t n)
{
    unsigned char blk[44], ks[32];
    memcpy(blk, K, 32);
    memcpy(blk + 32, nonce, 8);
    for (size_t i = 0; i < n; i += 32) {
        uint32_t ctr = (uint32_t)(i / 32);
        blk[40] = ctr >> 24; blk[41] = ctr >> 16; blk[42] = ctr >> 8; blk[43] = ctr;
        pn_sha256(blk, 44, ks);
        for (size_t j = 0; j < 32 && i + j < n; j++) data[i + j] ^= ks[j];
    }
}

/* box with a 32-byte key: out = nonce(8) || ct(n) || tag(16); returns the length */
static __attribute__((unused)) size_t pn_box_k(const unsigned char K[32], const unsigned char *m, size_t n, unsigned char *out)
{
    unsigned char tag[32];
    pn_random(out, 8);
    memcpy(out + 8, m, n);
    pn_stream(K, out, out + 8, n);
    pn_hmac(K, 32, out, 8 + n, tag);
    memcpy(out + 8 + n, tag, 16);
    return n + 24;
}

/* opens in place; returns the plain length or -1 */
static __attribute__((unused)) long pn_unbox_k(const unsigned char K[32], unsigned char *in, size_t n)
{
    unsigned char tag[32];
    if (n < 24) return -1;
    pn_hmac(K, 32, in, n - 16, tag);
    if (memcmp(tag, in + n - 16, 16)) return -1;
    pn_stream(K, in, in + 8, n - 24);
    memmove(in, in + 8, n - 24);
    return (long)(n - 24);
}

static __attribute__((unused)) void pn_kem_key(uint64_t shared, unsigned char K[32])
{
    unsigned char b[15];
    memcpy(b, "PAYSTUB", 7);
    pn_be64(shared, b + 7);
    pn_sha256(b, 15, K);
}

/* seal to public key y: out = c1(8) || box; out needs n + 32 bytes */
static __attribute__((unused)) size_t pn_seal(uint64_t y, const unsigned char *m, size_t n, unsigned char *out)
{
    uint64_t k = pn_random_exp();
    unsigned char K[32];
    pn_be64(pn_powmod(PN_G, k), out);
    pn_kem_key(pn_powmod(y, k), K);
    return 8 + pn_box_k(K, m, n, out + 8);
}

static __attribute__((unused)) long pn_open(uint64_t x, unsigned char *in, size_t n)
{
    unsigned char K[32];
    long len;
    if (n < 32) return -1;
    pn_kem_key(pn_powmod(pn_rd64(in), x), K);
    len = pn_unbox_k(K, in + 8, n - 8);
    if (len >= 0) memmove(in, in + 8, (size_t)len);
    return len;
}

/* km_enc stand-in cipher (km_enc.c and xddpaycontrol.c): hex(data XOR stream(SHA-256("km_enc" label), 0)),
 * one label per pair: EncString/DecString "1", EncString3 (decoded by the control) "3", DecString2 (the control's replies) "2".
 * Returns a malloc'd string, or NULL when the input is not even-length hex. */
static __attribute__((unused)) char *pn_kmenc(const char *label, const char *in, int decrypt)
{
    unsigned char K[32], nonce[8] = { 0 }, *b;
    char seed[32];
    size_t n = strlen(in);
    char *out;
    snprintf(seed, sizeof seed, "km_enc%s", label);
    pn_sha256(seed, strlen(seed), K);
    if (decrypt) {
        b = malloc(n / 2 + 1);
        if (pn_unhex(in, b, n / 2) != (int)(n / 2)) { free(b); return NULL; }
        pn_stream(K, nonce, b, n / 2);
        b[n / 2] = 0;
        return (char *)b;
    }
    b = malloc(n + 1);
    memcpy(b, in, n);
    pn_stream(K, nonce, b, n);
    out = malloc(2 * n + 1);
    pn_hex(b, n, out);
    free(b);
    return out;
}

#endif
