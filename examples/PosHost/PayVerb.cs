using System;
using System.Linq;
using talmenex;

namespace PosHost
{
    /// <summary>
    /// pay list | pay sale|refund provider amount authcode [MobilePay]:
    /// lists the providers' UnionTypes, or creates the provider (by code, class name or UnionType) through the
    /// plug-in start and runs a sale or a refund (authcode = the original order number for a refund).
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
            if (args.Length < 4 || (args[0] != "sale" && args[0] != "refund"))
            {
                Console.WriteLine("usage: PosHost pay list | pay sale|refund <code|class|UnionType> <amount> <authcode|original order no> [MobilePay]");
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
            fun.UnionParm.SaleMoney = double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture);
            fun.UnionParm.AuthCode = args[3];
            fun.UnionParm.MobilePay = args.Length > 4 ? args[4] : "0";
            fun.UnionParm.OperNo = "9001";
            fun.UnionParm.CashNo = "01";
            fun.UnionParm.FlowNo = "1";
            fun.UnionParm.AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            Console.WriteLine(found);
            int result = args[0] == "sale" ? fun.UnionPay_Sale() : fun.UnionPay_Return();
            Console.WriteLine("result=" + result);
            Console.WriteLine("msg=" + fun.UnionParm.msg);
            Console.WriteLine("CardNo=" + fun.UnionParm.CardNo);
            return result == 1 ? 0 : 1;
        }
    }
}
