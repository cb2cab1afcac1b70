using System;
using System.Linq;
using talmenex;

namespace PosHost
{
    /// <summary>
    /// pay list | pay sale|refund provider amount authcode [MobilePay] [RetType]:
    /// lists the providers' UnionTypes, or creates the provider (by code, class name or UnionType) through the
    /// plug-in start and runs a sale or a refund (authcode = the original order number for a refund; RetType = the
    /// transaction type a provider's type list picks unattended, e.g. 扫码退货).
    /// pay signin|settle|balance|recall|reprint|parmset provider [amount] [original trace] [MobilePay]: the card terminal's other
    /// operations (UnionPay_Signin/Settle/Balance/Recall/Reprint) and the settings check (UnionPay_ParmSet). pay bnk [custId] [storeCode]: KmCheckBnk's flag.
    /// Runs unattended: the settings come from kmjxc.ini [UNIONPAY] beside the exe, no dialog is shown.
    /// </summary>
    internal static class PayVerb
    {
        public static int Run(string[] args)
        {
            if (args.Length == 1 && args[0] == "list")
            {
                foreach (string unionType in Km_PayFun.UnionTypes()) Console.WriteLine(unionType);
                return 0;
            }
            if (args.Length >= 1 && args[0] == "bnk")
            {
                Km_UnionPayStrParm strParm = new Km_UnionPayStrParm { CustId = args.Length > 1 ? args[1] : "", StoreCode = args.Length > 2 ? args[2] : "" };
                Console.WriteLine("CheckFlag=" + new talmenex.XddReport.KmCheckBnk().GetCheckFlag(strParm));
                return 0;
            }
            int op = Array.IndexOf(new[] { "sale", "refund", "signin", "settle", "balance", "recall", "reprint", "parmset" }, args.Length > 0 ? args[0] : "");
            if (op < 0 || args.Length < (op < 2 ? 4 : 2))
            {
                Console.WriteLine("usage: PosHost pay list | pay sale|refund <code|class|UnionType> <amount> <authcode|original order no> [MobilePay] [RetType]");
                Console.WriteLine("       PosHost pay signin|settle|balance|recall|reprint|parmset <code|class|UnionType> [amount] [original trace] [MobilePay] | pay bnk [custId] [storeCode]");
                return 2;
            }
            string name = args[1];
            string found = Km_PayFun.UnionTypes().FirstOrDefault(u => u == name || u.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith("*" + name, StringComparison.OrdinalIgnoreCase) || string.Equals(u, name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                Console.WriteLine("unknown provider: " + name);
                return 2;
            }
            Km_UnionCommon.Unattended = true;
            Km_PayFun fun = new Km_PayFun(found);
            fun.UnionParm.SaleMoney = args.Length > 2 ? double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 0;
            fun.UnionParm.AuthCode = args.Length > 3 ? args[3] : "";
            fun.UnionParm.MobilePay = args.Length > 4 ? args[4] : "0";
            fun.UnionParm.RetType = args.Length > 5 ? args[5] : "";
            fun.UnionParm.OperNo = "9001";
            fun.UnionParm.CashNo = "01";
            fun.UnionParm.FlowNo = "1";
            fun.UnionParm.AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            Console.WriteLine(found);
            int result = new Func<int>[] { fun.UnionPay_Sale, fun.UnionPay_Return, fun.UnionPay_Signin, fun.UnionPay_Settle,
                fun.UnionPay_Balance, fun.UnionPay_Recall, fun.UnionPay_Reprint, fun.UnionPay_ParmSet }[op]();
            Console.WriteLine("result=" + result);
            Console.WriteLine("msg=" + fun.UnionParm.msg);
            Console.WriteLine("CardNo=" + fun.UnionParm.CardNo);
            if (fun.UnionParm.PrintFile != "") Console.WriteLine("PrintFile=" + fun.UnionParm.PrintFile);
            return result == 1 ? 0 : 1;
        }
    }
}
