/*
 * Runs each RSA-signing payment provider through sale and refund over HTTP at the base class's
 * Url. The static fields make one 1024-bit key pair per test run. While doing so, NewPair writes a
 * PKCS#12 file holding a self-signed certificate for that key. RsaKey is the private key as base64
 * DER, and it goes into every provider's settings. Open writes the key file and copies the
 * settings into an ini file for the two providers that read one. It then passes the key/value list
 * to Start. Each test checks the return code, UnionParm.msg and the pattern of UnionParm.CardNo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using talmenex;
using talmenex.Km_UnionPayAll;
using Vallanor.Common;
using Xunit;

namespace Pay.Tests
{
    /// <summary>
    /// RSA-signed providers against the gateway stand-in. They sign with the merchant key made here (the gateway checks
    /// no signature) and verify no reply; each has its own reply shape. rc reads a client certificate file made here.
    /// </summary>
    public class RsaProviderTests : GatewayTestBase
    {
        /// <summary>
        /// Rewritten on every Open. BOC's settings name this path as its private key file, rather
        /// than holding key text.
        /// </summary>
        private static readonly string KeyFile = Path.Combine(Path.GetTempPath(), "rsa_mch.key");
        /// <summary>
        /// Written by NewPair. rc's settings point rc_certPath at it, with password rcpwd.
        /// </summary>
        private static readonly string CertFile = Path.Combine(Path.GetTempPath(), "rsa_rc.p12");
        /// <summary>
        /// Static initializers run in textual order. CertFile must be set before NewPair writes to
        /// it, and Pair must exist before RsaKey reads it, so these lines cannot be reordered.
        /// </summary>
        private static readonly AsymmetricCipherKeyPair Pair = NewPair();
        /// <summary>
        /// A PKCS#8 PrivateKeyInfo, DER-encoded and then base64 text, with no PEM header lines.
        /// </summary>
        private static readonly string RsaKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(Pair.Private).GetDerEncoded());

        /// <summary>
        /// For each provider type, a flat key, value, key, value list. Open replaces {url} with Url
        /// only when it writes the pairs to an ini file.
        /// </summary>
        private static readonly Dictionary<string, string[]> Settings = new Dictionary<string, string[]>
        {
            { "Km_UnionPaytjzf", new[] { "url", "{url}/tjzf", "mno", "399000000000001", "orgId", "07296653", "privatekey", RsaKey } },
            { "Km_UnionPayzczf", new[] { "url", "{url}/zczf", "appid", "00000051", "privatekey", RsaKey } },
            { "Km_UnionPayyszf", new[] { "pay_url", "{url}/yszf", "return_url", "{url}/yszf", "orgId", "07296653", "orgMercode", "831000000000001", "orgTermno", "10000001", "privatekey", RsaKey } },
            { "Km_UnionPaygzyh", new[] { "gzyh_url", "{url}/gzyh/", "gzyh_merId", "M0001", "gzyh_termId", "T0001", "gzyh_key", RsaKey, "gzyh_pub", "-", "gzyh_Longitude", "106.63", "gzyh_Latitude", "26.65", "gzyh_address", "贵阳" } },
            { "Km_UnionPayrc", new[] { "rc_url", "{url}/rc", "rc_clientNo", "C001", "rc_merchId", "M001", "rc_termId", "T001", "rc_deviceId", "SN0001", "rc_certPath", CertFile, "rc_certPwd", "rcpwd", "rc_priKey", RsaKey } },
            { "Km_UnionPayfd1", new[] { "fd1_url", "{url}/fd1", "fd1_mchtNo", "M0001", "fd1_mchtName", "Shop", "fd1_certId", "C01", "fd1_pubKey", "-", "fd1_priKey", RsaKey } },
            { "Km_UnionPayhlm", new[] { "hlm_url", "{url}/hlm", "hlm_sourcenum", "S01", "hlm_custid", "6666000000000001", "hlm_shopid", "SHOP01", "hlm_deviceid", "D0001", "hlm_signkey", RsaKey } },
            { "Km_UnionPayyzf2", new[] { "YZF2_url", "{url}/yzf2/gateway.do", "YZF2_bappid", "B15630567409", "YZF2_cpmid", "2022041011580000", "YZF2_cpstoreid", "2022041011585526", "YZF2_Key", RsaKey } },
            { "Km_UnionPayjllz", new[] { "url", "{url}/jllz", "PARTNER-ID", "P01", "mrchNo", "M0001", "devSn", "SN0001", "privatekey", RsaKey, "postflag", "0" } },
            { "Km_UnionPaybz", new[] { "bz_url", "{url}/bz/", "bz_mchid", "M01", "bz_paykey", "PK01", "bz_key", RsaKey } },
            { "Km_Unionpayhyzf", new[] { "hyzf_url", "{url}/hyzf", "hyzf_partnerId", "200001", "hyzf_instId", "I01", "hyzf_instCode", "SWFTPAY", "hyzf_key", RsaKey } },
            { "Km_UnionPayBOC", new[] { "boc_url", "{url}/boc/", "boc_accessNo", "A01", "boc_mchNo", "M01", "boc_mchPubKey", "-", "boc_mchPriKey", KeyFile, "boc_PubKey", "-", "boc_postusec", "0" } },
            { "Km_UnionPaycls", new[] { "url", "{url}/cls", "storeId", "1234567890123456789", "cls_orgId", "O0001", "cls_privatekey", RsaKey } },
        };

        /// <summary>
        /// Generates the merchant RSA key pair and also writes CertFile. The certificate is
        /// self-signed: issuer and subject are both CN=rc-client, it is valid from one day ago to
        /// 30 days ahead, and the same key signs it with SHA256 and RSA. It is stored with the
        /// private key under alias rc.
        /// </summary>
        private static AsymmetricCipherKeyPair NewPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            X509V3CertificateGenerator cert = new X509V3CertificateGenerator();
            cert.SetSerialNumber(BigInteger.One);
            cert.SetIssuerDN(new X509Name("CN=rc-client"));
            cert.SetSubjectDN(new X509Name("CN=rc-client"));
            cert.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cert.SetNotAfter(DateTime.UtcNow.AddDays(30));
            cert.SetPublicKey(pair.Public);
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("rc", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private))) });
            // This password must match rc_certPwd in Settings, or rc cannot open the file.
            using (FileStream file = File.Create(CertFile)) store.Save(file, "rcpwd".ToCharArray(), new SecureRandom());
            return pair;
        }

        /// <summary>
        /// 写入接口设置（bz 读 cydaren.ini，BOC 读当前目录的 kmjxc.ini）并启动接口；gzyh、BOC 退货输入“原单号/原交易日期”
        /// </summary>
        private Km_PayFun Open(string type, double money, string authCode, bool refund = false)
        {
            // Rewritten on every call because BocParmSetLoadsKeyFile deletes it.
            File.WriteAllText(KeyFile, RsaKey);
            string[] pairs = Settings[type];
            // Only bz and BOC read an ini file: bz reads cydaren.ini under
            // Application.StartupPath, and BOC reads Km_UnionPayBOC.IniFileStr. For every other
            // type ini is null, and the loop below does nothing.
            string ini = type == "Km_UnionPaybz" ? Application.StartupPath + "\\cydaren.ini" : type == "Km_UnionPayBOC" ? Km_UnionPayBOC.IniFileStr : null;
            // Writes pairs[i] as the key and pairs[i + 1] as the value into section UNIONPAY,
            // stepping by two, with a new Km_IniFile for each pair.
            for (int i = 0; ini != null && i < pairs.Length; i += 2) new Km_IniFile(ini).WriteString("UNIONPAY", pairs[i], pairs[i + 1].Replace("{url}", Url));
            // For gzyh and BOC refunds the code becomes order/yyyyMMdd using today's date. That
            // matches a sale made earlier in the same test.
            if (refund && (type == "Km_UnionPaygzyh" || type == "Km_UnionPayBOC")) authCode += "/" + DateTime.Now.ToString("yyyyMMdd");
            return Start(type, money, authCode, pairs);
        }

        /// <summary>
        /// 付款码末位 0 即时成功；末位 1 时消费先交易中、查询成功，其退款也先处理中、退款查询成功（有退款查询的接口）
        /// </summary>
        [Theory]
        [InlineData("Km_UnionPaytjzf", "0", " 消费成功！", "^TJP", "退款成功！", "^TJR")]
        [InlineData("Km_UnionPaytjzf", "1", "消费成功！", "^TJP", "退款成功！", "^TJR")]
        [InlineData("Km_UnionPayzczf", "0", "消费成功！", "^ZCP", "退款成功！", "^ZCR")]
        [InlineData("Km_UnionPayzczf", "1", "消费成功！", "^ZCP", "退款成功！", "^ZCR")]
        [InlineData("Km_UnionPayyszf", "0", " 消费成功！", "^YSP", " 退款成功！", "^YSR")]
        [InlineData("Km_UnionPayyszf", "1", " 消费成功！", "^YSP", " 退款成功！", "^YSR")]
        [InlineData("Km_UnionPaygzyh", "0", "支付成功", "^GZP", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPaygzyh", "1", "支付成功", "^GZP", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPayrc", "0", "支付成功", "^RCP", "退款成功", "^RCR")]
        [InlineData("Km_UnionPayrc", "1", "支付成功", "^RCP", "退款成功", "^RCR")]
        [InlineData("Km_UnionPayfd1", "0", "支付成功", "^FDP", "退款成功", "^FDR")]
        [InlineData("Km_UnionPayfd1", "1", "支付成功", "^FDP", "退款成功", "^FDR")]
        [InlineData("Km_UnionPayhlm", "0", "交易成功", "^HMP", "退款成功", "^HMR")]
        [InlineData("Km_UnionPayhlm", "1", "交易成功", "^HMP", "退款成功", "^HMR")]
        [InlineData("Km_UnionPayyzf2", "0", "交易成功", @"^\d{28}$", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPayyzf2", "1", "交易成功", @"^\d{28}$", "退款成功", "^YZR")]
        [InlineData("Km_UnionPayjllz", "0", "消费成功！", @"^\d{28}$", "退款成功！", @"^\d{28}$")]
        [InlineData("Km_UnionPayjllz", "1", "消费成功！", @"^\d{28}$", "退款成功！", @"^\d{28}$")]
        [InlineData("Km_UnionPaybz", "0", "支付成功！", @"^\d{28}$", "退款成功！", @"^\d{28}$")]
        [InlineData("Km_UnionPaybz", "1", "支付成功！", @"^\d{28}$", "退款成功！", @"^\d{28}$")]
        [InlineData("Km_Unionpayhyzf", "0", "支付成功！", "^HYP", "退款成功！", @"^\d{28}$")]
        [InlineData("Km_Unionpayhyzf", "1", "支付成功！", "^HYP", "退款成功！", @"^\d{28}$")]
        [InlineData("Km_UnionPayBOC", "0", "消费成功", @"^\d{30}$", "退货成功", "^$")]
        [InlineData("Km_UnionPayBOC", "1", "消费成功", @"^\d{30}$", "退货成功", "^$")]
        [InlineData("Km_UnionPaycls", "0", "消费成功", "^CLP", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPaycls", "1", "消费成功", @"^\d{28}$", "退款成功", @"^\d{28}$")]
        public void SaleAndItsRefund(string type, string lastDigit, string saleMsg, string saleCardNo, string refundMsg, string refundCardNo)
        {
            // The payment code is 17 fixed digits plus lastDigit, 18 in all. The last digit picks
            // how the gateway answers.
            Km_PayFun fun = Open(type, 12.5, "13456789012345678" + lastDigit);
            Assert.Equal(1, fun.UnionPay_Sale());
            // Compared exactly, including the leading space that some providers put before the
            // text.
            Assert.Equal(saleMsg, fun.UnionParm.msg);
            // Matches takes a regex, so ^TJP checks only the prefix, ^\d{28}$ requires exactly 28
            // digits, and ^$ requires an empty string.
            Assert.Matches(saleCardNo, fun.UnionParm.CardNo);
            // A fresh Km_PayFun for the refund, with the sale's CardNo as its auth code and the
            // same 12.5.
            fun = Open(type, 12.5, fun.UnionParm.CardNo, true);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.Equal(refundMsg, fun.UnionParm.msg);
            Assert.Matches(refundCardNo, fun.UnionParm.CardNo);
        }

        [Theory]
        [InlineData("Km_UnionPaytjzf", "退款失败!业务响应码:2002; 业务响应信息:原交易不存在")]
        [InlineData("Km_UnionPayzczf", "退款失败！3008;错误描述：原交易不存在")]
        [InlineData("Km_UnionPayyszf", "退款失败!订单状态:12; 交易状态描述:原交易不存在")]
        [InlineData("Km_UnionPaygzyh", "退款失败原交易不存在")]
        [InlineData("Km_UnionPayrc", "退款失败!原交易不存在")]
        [InlineData("Km_UnionPayfd1", "退款失败:原交易不存在")]
        [InlineData("Km_UnionPayhlm", "退款失败原交易不存在")]
        [InlineData("Km_UnionPayyzf2", "退款失败 返回值:40004描述:原交易不存在")]
        [InlineData("Km_UnionPayjllz", "退款失败！01;错误描述：原交易不存在")]
        [InlineData("Km_UnionPaybz", "退款失败：原交易不存在")]
        [InlineData("Km_Unionpayhyzf", "退款失败！原交易不存在")]
        [InlineData("Km_UnionPayBOC", "交易失败! 接口返回信息：[0014]原交易不存在")]
        public void RefundOfUnknownOrderFails(string type, string msg)
        {
            // The gateway never issued this order number. The refund must return -1, and each
            // provider builds its own error text around the same reason.
            Km_PayFun fun = Open(type, 5, "P2026000000", true);
            Assert.Equal(-1, fun.UnionPay_Return());
            Assert.Equal(msg, fun.UnionParm.msg);
        }

        /// <summary>
        /// cls 的退款金额与消费一样以分上送：全额退款后原交易不可再退
        /// </summary>
        [Fact]
        public void ClsRefundOfTheWholeSaleLeavesNothingToRefund()
        {
            Km_PayFun fun = Open("Km_UnionPaycls", 12.34, "134567890123456780");
            Assert.Equal(1, fun.UnionPay_Sale());
            // Kept here because fun is replaced by the refund's Km_PayFun below.
            string cardNo = fun.UnionParm.CardNo;
            Assert.Equal(1, Open("Km_UnionPaycls", 12.34, cardNo, true).UnionPay_Return());
            // Both amounts go up in fen. The full refund of 1234 leaves 1234 - 1234 = 0, so even
            // 0.01 (1 fen) exceeds what is refundable.
            fun = Open("Km_UnionPaycls", 0.01, cardNo, true);
            Assert.Equal(-1, fun.UnionPay_Return());
            Assert.Equal("退款失败：0;错误描述：退款金额超过原交易可退金额", fun.UnionParm.msg);
        }

        /// <summary>
        /// 未设置设备ID时先注册设备，写回 hlm_deviceid
        /// </summary>
        [Fact]
        public void HlmBindsDeviceBeforeSale()
        {
            // Open runs first so that clearing hlm_deviceid afterwards is not undone by the
            // settings. The sale then finds no device id.
            Km_PayFun fun = Open("Km_UnionPayhlm", 3, "134567890123456780");
            Ini.WriteString("UNIONPAY", "hlm_deviceid", "");
            Assert.Equal(1, fun.UnionPay_Sale());
            // The device id written back after registration is ten digits.
            Assert.Matches(@"^\d{10}$", Ini.ReadString("UNIONPAY", "hlm_deviceid"));
        }

        [Fact]
        public void BocParmSetLoadsKeyFile()
        {
            // The amount and code are unused here. Only UnionPay_ParmSet is exercised, and it
            // loads the file named by boc_mchPriKey.
            Km_PayFun fun = Open("Km_UnionPayBOC", 0, "");
            Assert.Equal(1, fun.UnionPay.UnionPay_ParmSet(fun.UnionParm));
            File.Delete(KeyFile);
            // With the file gone ParmSet returns -1, and the message names the exact path it
            // looked for.
            Assert.Equal(-1, fun.UnionPay.UnionPay_ParmSet(fun.UnionParm));
            Assert.Equal("请将私钥文件放到此目录下 :" + KeyFile + "!", fun.UnionParm.msg);
        }
    }
}
