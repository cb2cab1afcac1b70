/* Stand-in for the bank's QR-payment client QrCodeClient.dll (QrCodeTranMainJson), used by the g8 provider.
 * QrCodeTranMainJson(request JSON, response buffer): transtype 01 sale (order_amt in fen, qr_code, out_trade_no),
 * 03 refund (order_id = the orderId the sale answered, order_amt, reject_no). Replies JSON with rspCode 00 and
 * orderId (sale: channel 91 WeChat for codes 10-15, 92 Alipay for 25-30, 93 UnionPay for 62, else 99), or
 * rspCode 01 with errorCode/rspMsg. Paid orders and what was refunded of them are kept in
 * qrcodeclient_state.txt beside the library (or $PAYNATIVE_DIR). */
#include "paynative.h"

#define MAXORD 2000
typedef struct { char id[24], out[40]; long amount, refunded; } ord_t;
static ord_t Orders[MAXORD];
static int Count, Seq;

static void load(void)
{
    char path[1024], line[256];
    FILE *f;
    Count = 0;
    Seq = 0;
    pn_path(path, sizeof path, "qrcodeclient_state.txt");
    if (!(f = fopen(path, "r"))) return;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "seq=%d", &Seq) != 1 && Count < MAXORD && sscanf(line, "O %23s %39s %ld %ld", Orders[Count].id, Orders[Count].out, &Orders[Count].amount, &Orders[Count].refunded) == 4) Count++;
    fclose(f);
}

static void save(void)
{
    char path[1024];
    FILE *f;
    pn_path(path, sizeof path, "qrcodeclient_state.txt");
    if (!(f = fopen(path, "w"))) return;
    fprintf(f, "seq=%d\n", Seq);
    for (int i = 0; i < Count; i++) fprintf(f, "O %s %s %ld %ld\n", Orders[i].id, Orders[i].out[0] ? Orders[i].out : "-", Orders[i].amount, Orders[i].refunded);
    fclose(f);
}

static int fail(char *resp, const char *code, const char *msg)
{
    sprintf(resp, "{\"rspCode\":\"01\",\"errorCode\":\"%s\",\"rspMsg\":\"%s\"}", code, msg);
    return 0;
}

static ord_t *add(const char *prefix, long amount, const char *out)
{
    char date[16];
    time_t tm = time(NULL);
    ord_t *o;
    if (Count == MAXORD) { memmove(Orders, Orders + MAXORD / 2, sizeof(ord_t) * (MAXORD / 2)); Count = MAXORD / 2; }
    o = &Orders[Count++];
    strftime(date, sizeof date, "%Y%m%d", localtime(&tm));
    snprintf(o->id, sizeof o->id, "%s%s%08d", prefix, date, ++Seq);
    snprintf(o->out, sizeof o->out, "%s", out);
    o->amount = amount;
    o->refunded = 0;
    return o;
}

PN_EXPORT PN_STDCALL int QrCodeTranMainJson(const char *request, char *resp)
{
    char type[8], amt[24], code[64], out[64], id[32], channel[4];
    long amount;
    ord_t *o = NULL;

    if (!request || !pn_json_get(request, "transtype", type, sizeof type)) return fail(resp, "PARAM_ERROR", "请求格式错误");
    load();
    pn_json_get(request, "order_amt", amt, sizeof amt);
    amount = atol(amt);
    if (amount <= 0) return fail(resp, "AMOUNT_ERROR", "金额错误");
    if (!strcmp(type, "01")) {
        pn_json_get(request, "qr_code", code, sizeof code);
        pn_json_get(request, "out_trade_no", out, sizeof out);
        if (strlen(code) < 16 || strspn(code, "0123456789") != strlen(code)) return fail(resp, "AUTH_CODE_INVALID", "付款码无效");
        if (!strncmp(code, "62", 2)) strcpy(channel, "93");
        else if (code[0] == '1' && code[1] >= '0' && code[1] <= '5') strcpy(channel, "91");
        else if ((code[0] == '2' && code[1] >= '5') || (code[0] == '3' && code[1] == '0')) strcpy(channel, "92");
        else strcpy(channel, "99");
        for (int i = 0; i < Count; i++)
            if (out[0] && !strcmp(Orders[i].out, out)) return fail(resp, "OUT_TRADE_NO_USED", "商户订单号重复");
        o = add("P", amount, out[0] ? out : "-");
        sprintf(resp, "{\"rspCode\":\"00\",\"rspMsg\":\"交易成功\",\"orderId\":\"%s\",\"out_trade_no\":\"%s\",\"order_amt\":\"%012ld\",\"channel\":\"%s\"}",
                o->id, out, amount, channel);
    } else if (!strcmp(type, "03")) {
        pn_json_get(request, "order_id", id, sizeof id);
        pn_json_get(request, "reject_no", out, sizeof out);
        for (int i = 0; i < Count; i++)
            if (!strcmp(Orders[i].id, id) && id[0] == 'P') o = &Orders[i];
        if (!o) return fail(resp, "ORDER_NOT_EXIST", "原订单不存在");
        if (amount > o->amount - o->refunded) return fail(resp, "REFUND_AMT_EXCEED", "退款金额超过可退金额");
        o->refunded += amount;
        o = add("R", amount, out[0] ? out : "-");
        sprintf(resp, "{\"rspCode\":\"00\",\"rspMsg\":\"退款成功\",\"orderId\":\"%s\",\"reject_no\":\"%s\",\"order_amt\":\"%012ld\"}", o->id, out, amount);
    } else
        return fail(resp, "TRANS_NOT_SUPPORT", "不支持的交易类型");
    save();
    return 0;
}
