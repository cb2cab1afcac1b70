/* Stand-in for the bank's security SDK UnionDLL\SADK.CMBC.x86.dll (SM2/SM3/SM4 signing and CMS envelopes), used
 * by the lsy2 provider, with the stand-in scheme of paynative.h (the gateway stand-in,
 * stubs/PayGateway/Providers/Lsy2.cs, does the other side). Algorithm names must be SM2 / SM3 / SM4.
 *   key file (the provider's "signature certificate", lsy2_PriKey, protected by lsy2_PriPwd): text lines
 *       SADK-STANDIN-KEY
 *       key=<hex(box("<x as 16 hex digits>", password))>      a wrong password does not open it
 *   certificate (lsy2_pubKeyPath, a real X.509 .cer): its subject carries OU=PAYSTUB-Y=<y as 16 hex digits>
 *   SignData_PKCS1 -> base64(sign(data, x)); VerifyDataSignature_PKCS1 checks it with the certificate's y
 *   EncryptDataToCMSEnvelope -> base64(seal(data, y)); DecryptDataFromCMSEnvelope opens it with x
 * Returns 0 on success; 1 bad argument, 2 key file unreadable, 3 wrong password, 4 unsupported algorithm,
 * 5 bad certificate, 6 envelope does not open, 7 signature does not verify. Output buffers are freed with FreeMemory. */
#include "paynative.h"

static int Initialized, Zvalue;

static uint64_t load_key(const char *path, const char *pwd, int *rc)
{
    char line[512], hex[512] = "";
    unsigned char K[32], b[256];
    long len;
    int n, magic = 0;
    FILE *f = path ? fopen(path, "r") : NULL;
    *rc = 2;
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (!strncmp(line, "SADK-STANDIN-KEY", 16)) magic = 1;
        if (!strncmp(line, "key=", 4)) sscanf(line + 4, "%511s", hex);
    }
    fclose(f);
    if (!magic || (n = pn_unhex(hex, b, sizeof b - 1)) <= 0) return 0;
    pn_sha256(pwd ? pwd : "", pwd ? strlen(pwd) : 0, K);
    if ((len = pn_unbox_k(K, b, (size_t)n)) != 16) { *rc = 3; return 0; }
    b[16] = 0;
    *rc = 0;
    return pn_parse_key((char *)b);
}

static uint64_t cert_key(const char *b64)
{
    size_t n;
    unsigned char *der = b64 ? pn_unb64(b64, &n) : NULL;
    uint64_t y = 0;
    if (!der) return 0;
    for (size_t i = 0; i + 26 <= n; i++)
        if (!memcmp(der + i, "PAYSTUB-Y=", 10)) {
            char hex[17];
            memcpy(hex, der + i + 10, 16);
            hex[16] = 0;
            y = pn_parse_key(hex);
            break;
        }
    free(der);
    return y;
}

PN_EXPORT int Initialize(void) { Initialized = 1; return 0; }
PN_EXPORT int Uninitialize(void) { Initialized = 0; return 0; }
PN_EXPORT int SetZvalueFlag(int with) { Zvalue = with; return 0; }
PN_EXPORT void FreeMemory(void *p) { free(p); }

PN_EXPORT int SignData_PKCS1(const char *alg, const unsigned char *data, int n, const char *pfx, const char *pwd, const char *hash, char **out)
{
    unsigned char sig[16];
    int rc;
    uint64_t x;
    *out = NULL;
    if (!data || n < 0) return 1;
    if (!alg || strcmp(alg, "SM2") || !hash || strcmp(hash, "SM3")) return 4;
    if (!(x = load_key(pfx, pwd, &rc))) return rc ? rc : 2;
    pn_sign(x, data, (size_t)n, sig);
    *out = pn_b64(sig, 16);
    return 0;
}

PN_EXPORT int VerifyDataSignature_PKCS1(const char *alg, const unsigned char *data, int n, const char *cert, const char *hash, const char *sigB64)
{
    size_t len;
    unsigned char *sig;
    uint64_t y;
    int ok;
    if (!data || n < 0 || !sigB64) return 1;
    if (!alg || strcmp(alg, "SM2") || !hash || strcmp(hash, "SM3")) return 4;
    if (!(y = cert_key(cert))) return 5;
    if (!(sig = pn_unb64(sigB64, &len)) || len != 16) { free(sig); return 7; }
    ok = pn_verify(y, data, (size_t)n, sig);
    free(sig);
    return ok ? 0 : 7;
}

PN_EXPORT int EncryptDataToCMSEnvelope(const char *alg, const unsigned char *data, int n, const char *cert, const char *sym, char **out)
{
    unsigned char *b;
    size_t len;
    uint64_t y;
    *out = NULL;
    if (!data || n < 0) return 1;
    if (!alg || strcmp(alg, "SM2") || !sym || strcmp(sym, "SM4")) return 4;
    if (!(y = cert_key(cert))) return 5;
    b = malloc((size_t)n + 32);
    len = pn_seal(y, data, (size_t)n, b);
    *out = pn_b64(b, len);
    free(b);
    return 0;
}

PN_EXPORT int DecryptDataFromCMSEnvelope(const char *alg, const char *env, const char *pfx, const char *pwd, unsigned char **plain, int *plainLen)
{
    size_t n;
    unsigned char *b;
    long len;
    int rc;
    uint64_t x;
    *plain = NULL;
    *plainLen = 0;
    if (!env) return 1;
    if (!alg || strcmp(alg, "SM2")) return 4;
    if (!(x = load_key(pfx, pwd, &rc))) return rc ? rc : 2;
    if (!(b = pn_unb64(env, &n)) || (len = pn_open(x, b, n)) < 0) { free(b); return 6; }
    *plain = b;
    *plainLen = (int)len;
    return 0;
}
