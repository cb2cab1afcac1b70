/* Stand-in for the bank-card terminal driver KeeperClient.dll (MisPosInterface), used by the g2 provider.
 * MisPosInterface(request, response): request is the fixed-width string the provider builds
 * (transType at 0, amount in fen at 3..15, original trace at 19..24 for void/reprint, original reference
 * and MMDD at 26..38 / 39..43 for a card refund, the wallet code at 446..483 and the original wallet
 * reference at 527..557); response is the provider's OutputStruct (38 fixed-width ANSI fields, 2734 bytes).
 * Types: 01 card sale, 92 wallet sale, 02 void, 03 card refund, 94 wallet refund, 61 reprint (000000 = last),
 * 04 balance, 51 sign-in, 52 settle. The terminal keeps its batch, trace numbers, the stand-in card's
 * balance and the approved transactions in keeperclient_state.txt beside the library (or $PAYNATIVE_DIR),
 * so it can void or refund what it approved; each receipt is written to xyprint.txt in the same folder.
 * Answers: 00 approved, 13 bad amount, 25 original not found, 51 insufficient balance, 64 amount differs,
 * 12 not allowed (voided/settled), 40 unsupported type. */
#include "paynative.h"

#define MAXTX 2000
typedef struct { char trace[8], ref[16], date[6], type[4], otrace[8]; long amount, refunded; int batch; char status; } tx_t;
typedef struct { int batch, trace, count; long balance; char signin[9]; tx_t tx[MAXTX]; } term_t;

static const int widths[] = { 3, 3, 31, 26, 9, 61, 61, 21, 31, 17, 31, 6, 3, 5, 7, 7, 15, 7, 13, 13, 13, 13, 13, 6, 13, 2, 16, 16, 31, 31, 13, 13, 50, 31, 101, 1000, 1000, 2 };
enum { F_TYPE, F_RSP, F_MSG, F_MER, F_TERM, F_NAMECH, F_NAMEEN, F_ACQ, F_ISS, F_CENTER, F_CARD, F_OPER, F_OLDTYPE, F_EXP, F_BATCH, F_TRACE,
       F_TIME, F_AUTH, F_HOSTTRACE, F_AMOUNT, F_TIPS, F_SUM, F_TOTAL, F_CP, F_BALANCE, F_OFFLINE, F_CASHPC, F_CASHIER, F_CASHTRACE, F_TRANSNAME,
       F_ORIGAMT, F_DISC, F_QR, F_ORDER };

static term_t Term;

static void field(char *resp, int f, const char *v)
{
    int off = 0;
    for (int i = 0; i < f; i++) off += widths[i];
    snprintf(resp + off, (size_t)widths[f], "%s", v);
}

static void fieldl(char *resp, int f, long v)
{
    char b[32];
    snprintf(b, sizeof b, "%012ld", v);
    field(resp, f, b);
}

static void sub(const char *req, int from, int len, char *out)
{
    int n = (int)strlen(req), i = 0;
    for (int k = from; k < from + len && k < n; k++) out[i++] = req[k];
    out[i] = 0;
    while (i > 0 && out[i - 1] == ' ') out[--i] = 0;
    char *p = out;
    while (*p == ' ') p++;
    memmove(out, p, strlen(p) + 1);
}

static void load(void)
{
    char path[1024], line[256];
    FILE *f;
    memset(&Term, 0, sizeof Term);
    Term.batch = 1;
    Term.balance = 1000000;
    pn_path(path, sizeof path, "keeperclient_state.txt");
    if (!(f = fopen(path, "r"))) return;
    while (fgets(line, sizeof line, f)) {
        tx_t *t = &Term.tx[Term.count];
        if (sscanf(line, "batch=%d", &Term.batch) == 1 || sscanf(line, "trace=%d", &Term.trace) == 1 || sscanf(line, "balance=%ld", &Term.balance) == 1
            || sscanf(line, "signin=%8s", Term.signin) == 1) continue;
        if (Term.count < MAXTX && sscanf(line, "T %6s %12s %4s %2s %6s %ld %ld %d %c", t->trace, t->ref, t->date, t->type, t->otrace, &t->amount, &t->refunded, &t->batch, &t->status) == 9)
            Term.count++;
    }
    fclose(f);
}

static void save(void)
{
    char path[1024];
    FILE *f;
    pn_path(path, sizeof path, "keeperclient_state.txt");
    if (!(f = fopen(path, "w"))) return;
    fprintf(f, "batch=%d\ntrace=%d\nbalance=%ld\nsignin=%s\n", Term.batch, Term.trace, Term.balance, Term.signin[0] ? Term.signin : "-");
    for (int i = 0; i < Term.count; i++) {
        tx_t *t = &Term.tx[i];
        fprintf(f, "T %s %s %s %s %s %ld %ld %d %c\n", t->trace, t->ref, t->date, t->type, t->otrace[0] ? t->otrace : "-", t->amount, t->refunded, t->batch, t->status);
    }
    fclose(f);
}

static const char *type_name(const char *type)
{
    if (!strcmp(type, "01")) return "消费/SALE";
    if (!strcmp(type, "92")) return "扫码消费/QR SALE";
    if (!strcmp(type, "02")) return "消费撤销/VOID";
    if (!strcmp(type, "03")) return "退货/REFUND";
    if (!strcmp(type, "94")) return "扫码退货/QR REFUND";
    return type;
}

static void receipt(const tx_t *t, const char *cashpc, const char *cashier, const char *cashtrace, int reprint)
{
    char path[1024], now[32];
    time_t tm = time(NULL);
    FILE *f;
    strftime(now, sizeof now, "%Y-%m-%d %H:%M:%S", localtime(&tm));
    pn_path(path, sizeof path, "xyprint.txt");
    if (!(f = fopen(path, "w"))) return;
    fprintf(f, "          POS签购单%s\n", reprint ? "(重打印)" : "");
    fprintf(f, "商户号: 898100000000001  终端号: 10000001\n");
    fprintf(f, "卡号: 622202******1234\n");
    fprintf(f, "交易类型: %s\n", type_name(t->type));
    fprintf(f, "批次号: %06d  凭证号: %s\n", t->batch, t->trace);
    fprintf(f, "参考号: %s  日期: %s\n", t->ref, t->date);
    if (strcmp(t->otrace, "-") && t->otrace[0]) fprintf(f, "原凭证号: %s\n", t->otrace);
    fprintf(f, "时间: %s\n", now);
    fprintf(f, "金额: RMB %ld.%02ld\n", t->amount / 100, t->amount % 100);
    if (cashpc) fprintf(f, "收银机: %s  收银员: %s  流水: %s\n", cashpc, cashier, cashtrace);
    fprintf(f, "-------------------------------\n持卡人签名:\n");
    fclose(f);
}

static tx_t *find_trace(const char *trace)
{
    for (int i = Term.count - 1; i >= 0; i--)
        if (!strcmp(Term.tx[i].trace, trace)) return &Term.tx[i];
    return NULL;
}

static tx_t *find_ref(const char *ref)
{
    for (int i = Term.count - 1; i >= 0; i--)
        if (!strcmp(Term.tx[i].ref, ref) && (!strcmp(Term.tx[i].type, "01") || !strcmp(Term.tx[i].type, "92"))) return &Term.tx[i];
    return NULL;
}

static tx_t *new_tx(const char *type, long amount, const char *otrace)
{
    time_t tm = time(NULL);
    char hms[8];
    tx_t *t;
    if (Term.count == MAXTX) { memmove(Term.tx, Term.tx + MAXTX / 2, sizeof(tx_t) * (MAXTX / 2)); Term.count = MAXTX / 2; }
    t = &Term.tx[Term.count++];
    memset(t, 0, sizeof *t);
    Term.trace = Term.trace % 999999 + 1;
    snprintf(t->trace, sizeof t->trace, "%06d", Term.trace);
    strftime(hms, sizeof hms, "%H%M%S", localtime(&tm));
    snprintf(t->ref, sizeof t->ref, "%s%06d", hms, Term.trace);
    strftime(t->date, sizeof t->date, "%m%d", localtime(&tm));
    snprintf(t->type, sizeof t->type, "%s", type);
    snprintf(t->otrace, sizeof t->otrace, "%s", otrace && *otrace ? otrace : "-");
    t->amount = amount;
    t->batch = Term.batch;
    t->status = 'A';
    return t;
}

static int answer(char *resp, const char *code, const char *msg)
{
    field(resp, F_RSP, code);
    field(resp, F_MSG, msg);
    return strcmp(code, "00") ? 1 : 0;
}

static void fill(char *resp, const tx_t *t)
{
    char now[16];
    time_t tm = time(NULL);
    strftime(now, sizeof now, "%Y%m%d%H%M%S", localtime(&tm));
    field(resp, F_CARD, "622202******1234");
    {
        char b[8];
        snprintf(b, sizeof b, "%06d", t->batch);
        field(resp, F_BATCH, b);
    }
    field(resp, F_TRACE, t->trace);
    field(resp, F_TIME, now);
    field(resp, F_HOSTTRACE, t->ref);
    fieldl(resp, F_AMOUNT, t->amount);
    fieldl(resp, F_SUM, t->amount);
    fieldl(resp, F_TOTAL, t->amount);
    fieldl(resp, F_BALANCE, Term.balance);
    field(resp, F_TRANSNAME, type_name(t->type));
    field(resp, F_ORDER, t->ref);
}

PN_EXPORT PN_STDCALL int MisPosInterface(const char *request, char *resp)
{
    char type[4], amt[16], otrace[8], oref[14], odate[6], wref[32], cashpc[17], cashier[17], cashtrace[32], today[9];
    long amount;
    time_t tm = time(NULL);
    tx_t *t, *o;
    int rc;

    memset(resp, 0, 2734);
    if (!request) return answer(resp, "30", "请求格式错误");
    load();
    sub(request, 0, 3, type);
    sub(request, 3, 13, amt);
    sub(request, 19, 6, otrace);
    sub(request, 26, 13, oref);
    sub(request, 39, 5, odate);
    sub(request, 527, 31, wref);
    sub(request, 383, 31, cashtrace);
    sub(request, 414, 16, cashpc);
    sub(request, 430, 16, cashier);
    amount = atol(amt);
    strftime(today, sizeof today, "%Y%m%d", localtime(&tm));
    field(resp, F_TYPE, type);
    field(resp, F_MER, "898100000000001");
    field(resp, F_TERM, "10000001");
    field(resp, F_CASHPC, cashpc);
    field(resp, F_CASHIER, cashier);
    field(resp, F_CASHTRACE, cashtrace);

    if (!strcmp(type, "01") || !strcmp(type, "92")) {
        if (amount <= 0) return answer(resp, "13", "无效金额");
        if (amount > Term.balance) return answer(resp, "51", "余额不足");
        Term.balance -= amount;
        t = new_tx(type, amount, NULL);
        fill(resp, t);
        receipt(t, cashpc, cashier, cashtrace, 0);
        rc = answer(resp, "00", "交易成功");
    } else if (!strcmp(type, "02")) {
        if (!(o = find_trace(otrace)) || (strcmp(o->type, "01") && strcmp(o->type, "92"))) return answer(resp, "25", "原交易不存在");
        if (o->status != 'A' || o->refunded > 0 || o->batch != Term.batch) return answer(resp, "12", "原交易不能撤销");
        if (amount > 0 && amount != o->amount) return answer(resp, "64", "金额与原交易不符");
        o->status = 'V';
        Term.balance += o->amount;
        t = new_tx("02", o->amount, o->trace);
        fill(resp, t);
        field(resp, F_OLDTYPE, o->type);
        receipt(t, cashpc, cashier, cashtrace, 0);
        rc = answer(resp, "00", "撤销成功");
    } else if (!strcmp(type, "03") || !strcmp(type, "94")) {
        const char *ref = !strcmp(type, "03") ? oref : wref;
        if (!(o = find_ref(ref))) return answer(resp, "25", "原交易不存在");
        if (!strcmp(type, "03") && odate[0] && strcmp(odate, o->date)) return answer(resp, "25", "原交易日期不符");
        if (o->status != 'A') return answer(resp, "12", "原交易已撤销");
        if (amount <= 0) return answer(resp, "13", "无效金额");
        if (amount > o->amount - o->refunded) return answer(resp, "64", "退货金额超过可退金额");
        o->refunded += amount;
        Term.balance += amount;
        t = new_tx(type, amount, o->trace);
        fill(resp, t);
        field(resp, F_OLDTYPE, o->type);
        receipt(t, cashpc, cashier, cashtrace, 0);
        rc = answer(resp, "00", "退货成功");
    } else if (!strcmp(type, "61")) {
        o = strcmp(otrace, "000000") ? find_trace(otrace) : (Term.count ? &Term.tx[Term.count - 1] : NULL);
        if (!o) return answer(resp, "25", "原交易不存在");
        fill(resp, o);
        receipt(o, NULL, NULL, NULL, 1);
        return answer(resp, "00", "重打印成功");
    } else if (!strcmp(type, "04")) {
        field(resp, F_CARD, "622202******1234");
        fieldl(resp, F_BALANCE, Term.balance);
        return answer(resp, "00", "查询成功");
    } else if (!strcmp(type, "51")) {
        snprintf(Term.signin, sizeof Term.signin, "%s", today);
        rc = answer(resp, "00", "签到成功");
    } else if (!strcmp(type, "52")) {
        long sale = 0, refund = 0;
        int ns = 0, nr = 0;
        char path[1024];
        FILE *f;
        for (int i = 0; i < Term.count; i++) {
            tx_t *x = &Term.tx[i];
            if (x->batch != Term.batch) continue;
            if ((!strcmp(x->type, "01") || !strcmp(x->type, "92")) && x->status == 'A') { ns++; sale += x->amount; }
            if (!strcmp(x->type, "03") || !strcmp(x->type, "94")) { nr++; refund += x->amount; }
        }
        pn_path(path, sizeof path, "xyprint.txt");
        if ((f = fopen(path, "w"))) {
            fprintf(f, "          结算单\n商户号: 898100000000001  终端号: 10000001\n批次号: %06d\n", Term.batch);
            fprintf(f, "消费: %d 笔  RMB %ld.%02ld\n退货: %d 笔  RMB %ld.%02ld\n", ns, sale / 100, sale % 100, nr, refund / 100, refund % 100);
            fclose(f);
        }
        {
            char b[8];
            snprintf(b, sizeof b, "%06d", Term.batch);
            field(resp, F_BATCH, b);
        }
        fieldl(resp, F_SUM, sale - refund);
        Term.batch++;
        rc = answer(resp, "00", "结算成功");
    } else
        return answer(resp, "40", "不支持的交易类型");
    save();
    return rc;
}
