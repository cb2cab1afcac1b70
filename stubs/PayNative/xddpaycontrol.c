/* Stand-in for the cash-register payment control XDDPayControl.dll (KmXddCtrlAPI). Requests and replies of the
 * _e entry points are km_enc text (EncString3 in, DecString2 out: pn_kmenc in paynative.h); the plain ones are not.
 *   InitErpInfo / InitErpInfo_e / MisToolReport: take the POS's JSON settings (e.g. custId), 0 = accepted
 *   RegApiTrans / RegApiTrans_e / BussMgrApiTrans_e(cmd, json, timeout, &reply, &size): the reply's address and length
 *     /auth/getCustSN                        the customer's plan: prodId zy10, not on trial, BNK quota 0, split quota on
 *     /shop/api/app/commonSelectAuthRecord   the split quota of the merchant/product/store asked for: authNum 0
 *   The control's cloud quota is a paid service: this stand-in always answers that there is no quota.
 *   Other commands answer code 404; a call before the settings are taken returns 2. */
#include "paynative.h"

static char Cust[128];
static int Inited;
static char *Reply;

static int init(const char *json)
{
    if (!json || json[0] != '{') return -1;
    pn_json_get(json, "custId", Cust, sizeof Cust);
    Inited = 1;
    return 0;
}

static int init_e(const char *enc)
{
    char *json = enc ? pn_kmenc("3", enc, 1) : NULL;
    int rc = init(json);
    free(json);
    return rc;
}

PN_EXPORT PN_STDCALL int InitErpInfo(const char *info) { return init(info); }
PN_EXPORT PN_STDCALL int InitErpInfo_e(const char *info) { return init_e(info); }
PN_EXPORT PN_STDCALL int MisToolReport(const char *info) { return init_e(info); }

static int trans(const char *cmd, const char *json, int enc, uint64_t *out, int32_t *size)
{
    char buf[1024], merchant[64] = "", product[64] = "", store[64] = "";
    *out = 0;
    *size = 0;
    if (!Inited) return 2;
    if (!cmd) return 1;
    if (json) {
        pn_json_get(json, "merchantId", merchant, sizeof merchant);
        pn_json_get(json, "productCode", product, sizeof product);
        pn_json_get(json, "useObj", store, sizeof store);
    }
    if (!strcmp(cmd, "/auth/getCustSN"))
        snprintf(buf, sizeof buf, "{\"code\":\"0\",\"msg\":\"成功\",\"data\":{\"custSN\":\"%s\",\"prodId\":\"zy10\",\"custStatus\":\"1\",\"newAuthCount\":\"BNK:0;\",\"newMisAuth\":\"1\"}}", Cust);
    else if (!strcmp(cmd, "/shop/api/app/commonSelectAuthRecord"))
        snprintf(buf, sizeof buf, "{\"code\":\"0\",\"msg\":\"成功\",\"data\":{\"merchantId\":\"%s\",\"productCode\":\"%s\",\"merchantAuthNumInfoList\":[{\"useObj\":\"%s\",\"productCode\":\"%s\",\"authNum\":\"0\"}]}}",
                 merchant, product, store, product);
    else
        snprintf(buf, sizeof buf, "{\"code\":\"404\",\"msg\":\"未知命令\"}");
    free(Reply);
    Reply = enc ? pn_kmenc("2", buf, 0) : strdup(buf);
    *out = (uint64_t)(uintptr_t)Reply;
    *size = (int32_t)strlen(Reply);
    return 0;
}

static int trans_e(const char *cmd, const char *json, uint64_t *out, int32_t *size)
{
    char *c = cmd ? pn_kmenc("3", cmd, 1) : NULL, *j = json ? pn_kmenc("3", json, 1) : NULL;
    int rc = trans(c, j, 1, out, size);
    free(c);
    free(j);
    return rc;
}

PN_EXPORT PN_STDCALL int RegApiTrans(const char *cmd, const char *json, int32_t timeout, uint64_t *out, int32_t *size) { (void)timeout; return trans(cmd, json, 0, out, size); }
PN_EXPORT PN_STDCALL int RegApiTrans_e(const char *cmd, const char *json, int32_t timeout, uint64_t *out, int32_t *size) { (void)timeout; return trans_e(cmd, json, out, size); }
PN_EXPORT PN_STDCALL int BussMgrApiTrans_e(const char *cmd, const char *json, int32_t timeout, uint64_t *out, int32_t *size) { (void)timeout; return trans_e(cmd, json, out, size); }
