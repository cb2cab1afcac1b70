/*
 * Finds the payment interface classes in this assembly by reflection, creates the one named in a
 * UnionType string, and sends each transaction call through an acceptance check. Creating a
 * Km_PayFun stores it in the static Km_UnionCommon.km_payfun, which the payment forms read for
 * host-supplied values, so they see the most recently constructed instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace talmenex
{
    /// <summary>
    /// 公共类
    /// </summary>
    public class Km_UnionCommon
    {
        /// <summary>
        /// 公共对象
        /// </summary>
        public static Km_PayFun km_payfun { get; set; }

        /// <summary>
        /// 主程序无人值守（命令行宿主、测试）：窗体不弹出，取主程序传入的值
        /// </summary>
        public static bool Unattended { get; set; }
    }

    /// <summary>
    /// 支付插件入口：按 UnionType（"代码:名称*类名"）创建接口
    /// </summary>
    public class Km_PayFun
    {
        /// <summary>交易参数</summary>
        public Km_UnionPayParm UnionParm = new Km_UnionPayParm();
        /// <summary>主程序字符参数</summary>
        public Km_UnionPayStrParm PayStrParm = new Km_UnionPayStrParm();
        /// <summary>当前接口</summary>
        public Km_UnionPayClass UnionPay;

        public Km_PayFun(string unionType)
        {
            // Takes the text after the last '*', so "01:Name*FooPay" yields "FooPay"; with no '*'
            // the whole string is used.
            string className = unionType.Substring(unionType.LastIndexOf('*') + 1).Trim();
            // An exact name match wins, and a case-insensitive match is the fallback.
            Type type = PayTypes().FirstOrDefault(t => t.Name == className)
                ?? PayTypes().FirstOrDefault(t => string.Equals(t.Name, className, StringComparison.OrdinalIgnoreCase));
            if (type == null) throw new ArgumentException("未找到支付接口：" + unionType);
            // The chosen type needs a public parameterless constructor, or CreateInstance throws.
            UnionPay = (Km_UnionPayClass)Activator.CreateInstance(type);
            UnionPay.UnionPayParm = UnionParm;
            string label = UnionTypeOf(type);
            // Keeps the part between the first ':' and the first '*': "01:Name*FooPay" gives
            // "Name".
            PayStrParm.GmcTypeName = label.Substring(label.IndexOf(':') + 1).Split('*')[0];
            Km_UnionCommon.km_payfun = this;
        }

        /// <summary>消费（验收检查后交给接口）</summary>
        public int UnionPay_Sale() { return Accepted(UnionPay.UnionPay_Sale); }

        /// <summary>退货（验收检查后交给接口）</summary>
        public int UnionPay_Return() { return Accepted(UnionPay.UnionPay_Return); }

        /// <summary>签到（验收检查后交给接口）</summary>
        public int UnionPay_Signin() { return Accepted(UnionPay.UnionPay_Signin); }

        /// <summary>结算（验收检查后交给接口）</summary>
        public int UnionPay_Settle() { return Accepted(UnionPay.UnionPay_Settle); }

        /// <summary>查询余额（验收检查后交给接口）</summary>
        public int UnionPay_Balance() { return Accepted(UnionPay.UnionPay_Balance); }

        /// <summary>撤销（验收检查后交给接口）</summary>
        public int UnionPay_Recall() { return Accepted(UnionPay.UnionPay_Recall); }

        /// <summary>重打印（验收检查后交给接口）</summary>
        public int UnionPay_Reprint() { return Accepted(UnionPay.UnionPay_Reprint); }

        /// <summary>参数设置（验收检查后交给接口）</summary>
        public int UnionPay_ParmSet() { return Accepted(UnionPay.UnionPay_ParmSet); }

        private int Accepted(Func<Km_UnionPayParm, int> operation)
        {
            UnionPay.UnionPayParm = UnionParm;
            // The parameter object is reattached before every call; when CheckAccept is false the
            // operation is not run and -1 is returned.
            return UnionPay.CheckAccept() ? operation(UnionParm) : -1;
        }

        /// <summary>
        /// 全部接口的 UnionType（无 UnionType 的接口为类名）
        /// </summary>
        public static List<string> UnionTypes()
        {
            return PayTypes().Select(UnionTypeOf).OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        private static string UnionTypeOf(Type type)
        {
            FieldInfo field = type.GetField("UnionType", BindingFlags.Public | BindingFlags.Static);
            // A type with no public static UnionType field is listed under its class name.
            return field == null ? type.Name : (string)field.GetValue(null);
        }

        private static IEnumerable<Type> PayTypes()
        {
            // IsSubclassOf also matches indirect subclasses, so every concrete descendant is
            // included.
            return typeof(Km_UnionPayClass).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Km_UnionPayClass)) && !t.IsAbstract);
        }
    }
}
