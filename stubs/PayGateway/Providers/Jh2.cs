// Stand-in for the JH2 bank's MIS API (/mis/misapi; the provider's [UNIONPAY] jh2_url points here). txnCode selects:
// AU011 key download (publicKey + authCode -> a new work key sealed to the public key), AU012 key rotation (authCode =
// signature of old work key + timeStamp with the new key pair), AU013 confirmation of the rotated key; PY001 sale,
// QR001 sale query, RF001 refund, QR003 refund query: data = box(JSON, work key), sign = HMAC(work key, timeStamp + data),
// replies the same way (scheme in NativeScheme.cs / stubs/PayNative/paynative.h, the CCBMisSdk stand-in is the other side).
// A QR code whose last digit d is 1-5 leaves the sale pending (retCode 02, then statusCode 02) for d answers, then paid.
// A refund needs a paid sale and an amount not above what is left of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Jh2 : IGatewayProvider
    {
        private class Terminal
        {
            public string WorkKey;
            public ulong PublicKey;
        }

        private class Order
        {
            public string OrderNo;
            public string TransType;
            public decimal Amount;
            public decimal Refunded;
            public int PendingLeft;
        }

        private readonly Dictionary<string, Terminal> Terminals = new Dictionary<string, Terminal>();
        private readonly Dictionary<string, Order> Sales = new Dictionary<string, Order>();
        private readonly Dictionary<string, Order> Refunds = new Dictionary<string, Order>();

        public string Prefix => "/mis/misapi";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            string txn = (string)req["txnCode"] ?? "";
            string id = (string)req["mchtNo"] + "/" + (string)req["termNo"];
            if (string.IsNullOrEmpty((string)req["mchtNo"]) || string.IsNullOrEmpty((string)req["termNo"])) return Error("E0001", "商户号或终端号为空");
            Terminals.TryGetValue(id, out Terminal term);
            ulong pub = NativeScheme.ParseKey((string)req["publicKey"]);
            string ts = (string)req["timeStamp"] ?? "";
            switch (txn)
            {
                case "AU011":
                    if (string.IsNullOrEmpty((string)req["authCode"])) return Error("A0002", "授权码为空");
                    if (pub == 0) return Error("A0003", "公钥格式错误");
                    term = new Terminal { PublicKey = pub, WorkKey = NativeScheme.Hex(NativeScheme.RandomBytes(16)) };
                    Terminals[id] = term;
                    return KeyReply(term);
                case "AU012":
                case "AU013":
                    if (term == null) return Error("A0001", "终端未下载密钥");
                    if (!NativeScheme.Verify(pub, Encoding.UTF8.GetBytes(term.WorkKey + ts), NativeScheme.Unhex((string)req["authCode"])))
                        return Error("A0004", "密钥签名验证失败");
                    if (txn == "AU013") return Reply(new JObject { { "retCode", "00" }, { "retErrCode", "" }, { "retErrMsg", "" } });
                    term.PublicKey = pub;
                    term.WorkKey = NativeScheme.Hex(NativeScheme.RandomBytes(16));
                    return KeyReply(term);
            }
            if (term == null) return Error("A0001", "终端未下载密钥");
            string data = (string)req["data"] ?? "";
            string sign = NativeScheme.Hex(NativeScheme.Hmac(Encoding.UTF8.GetBytes(term.WorkKey), Encoding.UTF8.GetBytes(ts + data)));
            if (sign != (string)req["sign"]) return Error("S0001", "签名错误");
            byte[] plain = NativeScheme.Unbox(NativeScheme.KeyOf(term.WorkKey), NativeScheme.Unhex(data));
            if (plain == null) return Error("S0002", "报文解密失败");
            JObject t = (JObject)JObject.Parse(Encoding.UTF8.GetString(plain))["transData"] ?? new JObject();
            string orderNo = (string)t["orderNo"] ?? "";
            Order order;
            switch (txn)
            {
                case "PY001":
                    string code = (string)t["qrCode"] ?? "";
                    if (!decimal.TryParse((string)t["amt"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amt) || amt <= 0 || code == "" || orderNo == "")
                        return Error("P0001", "交易参数错误");
                    if (Sales.ContainsKey(orderNo)) return Error("P0002", "订单号重复");
                    char last = code[code.Length - 1];
                    order = new Order { OrderNo = orderNo, Amount = amt, TransType = TransType(code), PendingLeft = last >= '1' && last <= '5' ? last - '0' : 0 };
                    Sales[orderNo] = order;
                    if (order.PendingLeft > 0)
                    {
                        order.PendingLeft--;
                        return Reply(new JObject { { "retCode", "02" }, { "retErrCode", "" }, { "retErrMsg", "交易处理中" } });
                    }
                    return Data(term, order, "00");
                case "QR001":
                    if (!Sales.TryGetValue(orderNo, out order)) return Error("Q0001", "订单不存在");
                    if (order.PendingLeft > 0)
                    {
                        order.PendingLeft--;
                        return Data(term, order, "02");
                    }
                    return Data(term, order, "00");
                case "RF001":
                    string numberId = (string)t["numberId"] ?? "";
                    if (!Sales.TryGetValue(orderNo, out Order sale)) return Error("R0001", "原订单不存在");
                    if (!decimal.TryParse((string)t["amt"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal fee) || fee <= 0 || numberId == "")
                        return Error("P0001", "交易参数错误");
                    if (sale.PendingLeft > 0) return Error("R0002", "原订单未支付");
                    if (sale.Refunded + fee > sale.Amount) return Error("R0003", "退款金额超过可退金额");
                    sale.Refunded += fee;
                    order = new Order { OrderNo = numberId, Amount = fee, TransType = sale.TransType };
                    Refunds[numberId] = order;
                    return Data(term, order, "00");
                case "QR003":
                    if (!Refunds.TryGetValue((string)t["numberId"] ?? "", out order)) return Error("Q0001", "退款订单不存在");
                    return Data(term, order, "00");
            }
            return Error("E0404", "未知交易");
        }

        private static string TransType(string code)
        {
            if (code.StartsWith("62")) return "5";
            if (code.Length > 1 && code[0] == '1' && code[1] >= '0' && code[1] <= '5') return "3";
            if (code.Length > 1 && (code[0] == '2' && code[1] >= '5' || code.StartsWith("30"))) return "2";
            return "4";
        }

        private static string KeyReply(Terminal term)
        {
            string key = NativeScheme.Hex(NativeScheme.Seal(term.PublicKey, Encoding.UTF8.GetBytes(term.WorkKey)));
            return Reply(new JObject { { "retCode", "00" }, { "retErrCode", "" }, { "retErrMsg", "" }, { "key", key } });
        }

        private static string Data(Terminal term, Order order, string statusCode)
        {
            JObject transData = new JObject { { "orderNo", order.OrderNo }, { "transType", order.TransType }, { "statusCode", statusCode }, { "amt", order.Amount.ToString(CultureInfo.InvariantCulture) } };
            string json = new JObject { { "transData", transData } }.ToString(Formatting.None);
            string data = NativeScheme.Hex(NativeScheme.Box(NativeScheme.KeyOf(term.WorkKey), Encoding.UTF8.GetBytes(json)));
            string ts = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            string sign = NativeScheme.Hex(NativeScheme.Hmac(Encoding.UTF8.GetBytes(term.WorkKey), Encoding.UTF8.GetBytes(ts + data)));
            return Reply(new JObject { { "retCode", "00" }, { "retErrCode", "" }, { "retErrMsg", "" }, { "timeStamp", ts }, { "data", data }, { "sign", sign } });
        }

        private static string Error(string code, string msg)
        {
            return Reply(new JObject { { "retCode", "01" }, { "retErrCode", code }, { "retErrMsg", msg } });
        }

        private static string Reply(JObject reply)
        {
            return reply.ToString(Formatting.None);
        }
    }
}
