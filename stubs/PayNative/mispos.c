/* Stand-in for the bank MIS-POS terminal driver C:\MisPos\MisPos.dll (BankTrans, JSON in and out), used by the
 * yc and glyh2 providers (two banks' drivers with the same name; the request tells them apart).
 *  yc    {"transCode": TXN0001 card sale | TXN0003 QR sale (amount in yuan, serialNo) | TXN0010 query (origSerialNo)
 *         | TXN0009 refund (origOrderNo = the sale's orderNo, amount) | TXN0028 balance | TXN1001 reprint}
 *        -> {"resultCode":"0000"|..., "resultMessage", "orderNo", "serialNo" (the sale's own), "payType" 000 card/003 QR}
 *  glyh2 {"transName": 消费 (amount in fen) | 消费撤销 (oldTrace) | 退货 (amount, oldReferenceNo, oldDate MMDD)
 *         | 余额查询 | 签到 | 结算 | 打印} -> {"respCode":"00"|..., "respChin", "trace", "referenceNo", "date", ...}
 * The stand-in card starts with 10000.00 yuan; a sale above what is left is declined (yc 0051, glyh2 51).
 * Transactions are kept in mispos_state.txt and each receipt is written to P_TackSingle.txt, both beside the
 * library (or $PAYNATIVE_DIR), so voids and refunds find what the terminal approved. */
#include "paynative.h"
#include <math.h>

#define MAXTX 2000
typedef struct { char trace[8], ref[16], date[8], order[32], serial[40], type[8]; long amount, refunded; int batch; char status; } tx_t;
static struct { int trace, batch, count; long balance; tx_t tx[MAXTX]; } State;

static void load(void)
{
    char path[1024], line[512];
    FILE *f;
    memset(&State, 0, sizeof State);
    State.batch = 1;
    State.balance = 1000000;
    pn_path(path, sizeof path, "mispos_state.txt");
    if (!(f = fopen(path, "r"))) return;
    while (fgets(line, sizeof line, f)) {
        tx_t *t = &State.tx[State.count];
        if (sscanf(line, "trace=%d", &State.trace) == 1 || sscanf(line, "batch=%d", &State.batch) == 1 || sscanf(line, "balance=%ld", &State.balance) == 1) continue;
        if (State.count < MAXTX && sscanf(line, "T %7s %15s %7s %31s %39s %7s %ld %ld %d %c", t->trace, t->ref, t->date, t->order, t->serial, t->type,
                                      &t->amount, &t->refunded, &t->batch, &t->status) == 10)
            State.count++;
    }
    fclose(f);
}

static void save(void)
{
    char path[1024];
    FILE *f;
    pn_path(path, sizeof path, "mispos_state.txt");
    if (!(f = fopen(path, "w"))) return;
    fprintf(f, "trace=%d\nbatch=%d\nbalance=%ld\n", State.trace, State.batch, State.balance);
    for (int i = 0; i < State.count; i++) {
        tx_t *t = &State.tx[i];
        fprintf(f, "T %s %s %s %s %s %s %ld %ld %d %c\n", t->trace, t->ref, t->date, t->order, t->serial, t->type, t->amount, t->refunded, t->batch, t->status);
    }
    fclose(f);
}

static const char *type_name(const char *type)
{
    if (!strcmp(type, "SALE")) return "消费";
    if (!strcmp(type, "QR")) return "扫码消费";
    if (!strcmp(type, "VOID")) return "消费撤销";
    return "退货";
}

static void receipt(const tx_t *t, int reprint)
{
    char path[1024], now[32];
    time_t tm = time(NULL);
    FILE *f;
    strftime(now, sizeof now, "%Y-%m-%d %H:%M:%S", localtime(&tm));
    pn_path(path, sizeof path, "P_TackSingle.txt");
    if (!(f = fopen(path, "w"))) return;
    fprintf(f, "          银行卡签购单%s\n商户号: 820200818000001  终端号: 20000001\n卡号: 621000******5678\n", reprint ? "(重打印)" : "");
    fprintf(f, "交易类型: %s\n批次号: %06d  凭证号: %s\n参考号: %s  日期: %s\n订单号: %s\n时间: %s\n金额: RMB %ld.%02ld\n",
            type_name(t->type), t->batch, t->trace, t->ref, t->date, t->order, now, t->amount / 100, t->amount % 100);
    fclose(f);
}

static tx_t *new_tx(const char *type, long amount, const char *serial)
{
    time_t tm = time(NULL);
    char hms[8], ymd[12];
    tx_t *t;
    if (State.count == MAXTX) { memmove(State.tx, State.tx + MAXTX / 2, sizeof(tx_t) * (MAXTX / 2)); State.count = MAXTX / 2; }
    t = &State.tx[State.count++];
    memset(t, 0, sizeof *t);
    State.trace = State.trace % 999999 + 1;
    snprintf(t->trace, sizeof t->trace, "%06d", State.trace);
    strftime(hms, sizeof hms, "%H%M%S", localtime(&tm));
    strftime(ymd, sizeof ymd, "%Y%m%d", localtime(&tm));
    snprintf(t->ref, sizeof t->ref, "%s%06d", hms, State.trace);
    strftime(t->date, sizeof t->date, "%m%d", localtime(&tm));
    snprintf(t->order, sizeof t->order, "%s%s%s", !strcmp(type, "SALE") || !strcmp(type, "QR") ? "P" : "R", ymd, t->ref);
    snprintf(t->serial, sizeof t->serial, "%s", serial && *serial ? serial : "-");
    snprintf(t->type, sizeof t->type, "%s", type);
    t->amount = amount;
    t->batch = State.batch;
    t->status = 'A';
    return t;
}

static int is_sale(const tx_t *t)
{
    return !strcmp(t->type, "SALE") || !strcmp(t->type, "QR");
}

/* ---------------- yc ---------------- */
static int yc_reply(char *out, const char *code, const char *msg, const tx_t *t, const char *serial)
{
    if (!t) sprintf(out, "{\"resultCode\":\"%s\",\"resultMessage\":\"%s\"}", code, msg);
    else sprintf(out, "{\"resultCode\":\"%s\",\"resultMessage\":\"%s\",\"orderNo\":\"%s\",\"serialNo\":\"%s\",\"payType\":\"%s\",\"amount\":\"%ld.%02ld\",\"traceNo\":\"%s\",\"referenceNo\":\"%s\"}",
                 code, msg, t->order, serial, !strcmp(t->type, "QR") ? "003" : "000", t->amount / 100, t->amount % 100, t->trace, t->ref);
    return 0;
}

static long yuan(const char *s)
{
    return s[0] ? (long)llround(strtod(s, NULL) * 100) : 0;
}

static int yc(const char *in, const char *code, char *out)
{
    char serial[40], amt[24], orig[40];
    long amount;
    tx_t *t = NULL;
    pn_json_get(in, "serialNo", serial, sizeof serial);
    pn_json_get(in, "amount", amt, sizeof amt);
    amount = yuan(amt);
    if (!strcmp(code, "TXN0001") || !strcmp(code, "TXN0003")) {
        if (amount <= 0 || !serial[0]) return yc_reply(out, "0030", "交易参数错误", NULL, NULL);
        for (int i = 0; i < State.count; i++)
            if (!strcmp(State.tx[i].serial, serial)) return yc_reply(out, "0094", "流水号重复", NULL, NULL);
        if (amount > State.balance) return yc_reply(out, "0051", "余额不足", NULL, NULL);
        State.balance -= amount;
        t = new_tx(!strcmp(code, "TXN0001") ? "SALE" : "QR", amount, serial);
        receipt(t, 0);
        return yc_reply(out, "0000", "交易成功", t, serial);
    }
    if (!strcmp(code, "TXN0010")) {
        pn_json_get(in, "origSerialNo", orig, sizeof orig);
        for (int i = 0; i < State.count; i++)
            if (!strcmp(State.tx[i].serial, orig)) t = &State.tx[i];
        if (!t) return yc_reply(out, "0025", "原交易不存在", NULL, NULL);
        return yc_reply(out, "0000", "交易成功", t, orig);
    }
    if (!strcmp(code, "TXN0009")) {
        tx_t *o = NULL;
        pn_json_get(in, "origOrderNo", orig, sizeof orig);
        for (int i = 0; i < State.count; i++)
            if (!strcmp(State.tx[i].order, orig) && is_sale(&State.tx[i])) o = &State.tx[i];
        if (!o) return yc_reply(out, "0025", "原交易不存在", NULL, NULL);
        if (amount <= 0 || amount > o->amount - o->refunded) return yc_reply(out, "0061", "退款金额超过可退金额", NULL, NULL);
        o->refunded += amount;
        State.balance += amount;
        t = new_tx("REFUND", amount, serial);
        receipt(t, 0);
        return yc_reply(out, "0000", "退款成功", t, serial);
    }
    if (!strcmp(code, "TXN0028")) {
        sprintf(out, "{\"resultCode\":\"0000\",\"resultMessage\":\"查询成功\",\"balance\":\"%ld.%02ld\"}", State.balance / 100, State.balance % 100);
        return 0;
    }
    if (!strcmp(code, "TXN1001")) {
        if (!State.count) return yc_reply(out, "0025", "无可重打印的交易", NULL, NULL);
        receipt(&State.tx[State.count - 1], 1);
        return yc_reply(out, "0000", "重打印成功", NULL, NULL);
    }
    return yc_reply(out, "0040", "不支持的交易", NULL, NULL);
}

/* ---------------- glyh2 ---------------- */
static int gl_reply(char *out, const char *code, const char *msg, const tx_t *t)
{
    if (!t) sprintf(out, "{\"respCode\":\"%s\",\"respChin\":\"%s\"}", code, msg);
    else sprintf(out, "{\"respCode\":\"%s\",\"respChin\":\"%s\",\"amount\":\"%012ld\",\"cardNo\":\"621000******5678\",\"trace\":\"%s\",\"batchNo\":\"%06d\",\"referenceNo\":\"%s\",\"date\":\"%s\"}",
                 code, msg, t->amount, t->trace, t->batch, t->ref, t->date);
    return 0;
}

static int glyh2(const char *in, const char *name, char *out)
{
    char amt[24], trace[16], ref[24], date[8];
    long amount;
    tx_t *t, *o = NULL;
    pn_json_get(in, "amount", amt, sizeof amt);
    amount = atol(amt);
    if (!strcmp(name, "消费")) {
        if (amount <= 0) return gl_reply(out, "13", "无效金额", NULL);
        if (amount > State.balance) return gl_reply(out, "51", "余额不足", NULL);
        State.balance -= amount;
        t = new_tx("SALE", amount, NULL);
        receipt(t, 0);
        return gl_reply(out, "00", "交易成功", t);
    }
    if (!strcmp(name, "消费撤销")) {
        pn_json_get(in, "oldTrace", trace, sizeof trace);
        for (int i = 0; i < State.count; i++)
            if (!strcmp(State.tx[i].trace, trace) && is_sale(&State.tx[i])) o = &State.tx[i];
        if (!o) return gl_reply(out, "25", "原交易不存在", NULL);
        if (o->status != 'A' || o->refunded || o->batch != State.batch) return gl_reply(out, "12", "原交易不能撤销", NULL);
        o->status = 'V';
        State.balance += o->amount;
        t = new_tx("VOID", o->amount, NULL);
        receipt(t, 0);
        return gl_reply(out, "00", "撤销成功", t);
    }
    if (!strcmp(name, "退货")) {
        pn_json_get(in, "oldReferenceNo", ref, sizeof ref);
        pn_json_get(in, "oldDate", date, sizeof date);
        for (int i = 0; i < State.count; i++)
            if (!strcmp(State.tx[i].ref, ref) && is_sale(&State.tx[i])) o = &State.tx[i];
        if (!o || (date[0] && strcmp(date, o->date))) return gl_reply(out, "25", "原交易不存在", NULL);
        if (o->status != 'A') return gl_reply(out, "12", "原交易已撤销", NULL);
        if (amount <= 0 || amount > o->amount - o->refunded) return gl_reply(out, "61", "退货金额超过可退金额", NULL);
        o->refunded += amount;
        State.balance += amount;
        t = new_tx("REFUND", amount, NULL);
        receipt(t, 0);
        return gl_reply(out, "00", "退货成功", t);
    }
    if (!strcmp(name, "余额查询")) {
        sprintf(out, "{\"respCode\":\"00\",\"respChin\":\"查询成功\",\"balance\":\"%012ld\"}", State.balance);
        return 0;
    }
    if (!strcmp(name, "签到")) return gl_reply(out, "00", "签到成功", NULL);
    if (!strcmp(name, "打印")) {
        if (!State.count) return gl_reply(out, "25", "无可重打印的交易", NULL);
        receipt(&State.tx[State.count - 1], 1);
        return gl_reply(out, "00", "打印成功", &State.tx[State.count - 1]);
    }
    if (!strcmp(name, "结算")) {
        long sale = 0, refund = 0;
        int ns = 0, nr = 0;
        char path[1024];
        FILE *f;
        for (int i = 0; i < State.count; i++) {
            t = &State.tx[i];
            if (t->batch != State.batch) continue;
            if (is_sale(t) && t->status == 'A') { ns++; sale += t->amount; }
            if (!strcmp(t->type, "REFUND")) { nr++; refund += t->amount; }
        }
        pn_path(path, sizeof path, "P_TackSingle.txt");
        if ((f = fopen(path, "w"))) {
            fprintf(f, "          结算单\n批次号: %06d\n消费: %d 笔  RMB %ld.%02ld\n退货: %d 笔  RMB %ld.%02ld\n", State.batch, ns, sale / 100, sale % 100, nr, refund / 100, refund % 100);
            fclose(f);
        }
        sprintf(out, "{\"respCode\":\"00\",\"respChin\":\"结算成功\",\"batchNo\":\"%06d\",\"saleCount\":\"%d\",\"saleAmount\":\"%012ld\",\"refundCount\":\"%d\",\"refundAmount\":\"%012ld\"}",
                State.batch, ns, sale, nr, refund);
        State.batch++;
        return 0;
    }
    return gl_reply(out, "40", "不支持的交易", NULL);
}

PN_EXPORT PN_STDCALL int BankTrans(const char *in, char *out)
{
    char code[32], name[64];
    int rc;
    if (!in || !out) return -1;
    load();
    if (pn_json_get(in, "transCode", code, sizeof code)) rc = yc(in, code, out);
    else if (pn_json_get(in, "transName", name, sizeof name)) rc = glyh2(in, name, out);
    else {
        sprintf(out, "{\"resultCode\":\"0030\",\"resultMessage\":\"请求格式错误\",\"respCode\":\"30\",\"respChin\":\"请求格式错误\"}");
        return -1;
    }
    save();
    return rc;
}
