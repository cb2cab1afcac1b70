/*
 * Numeric codes for product and payment kinds. The values are explicit and not contiguous, so
 * match them by number, not by order.
 */
namespace talmenex.Entity
{
    public enum ProductType
    {
        NULL = 0,
        ADV = 11,
        BL_PRO = 12,
        YD = 13,
        
        LY = 14,
        ZY = 15,

        WX_TY = 23,
        WX_MRHZ = 24,
        WX_XXSP = 25,
        WX_MY = 26,
        WX_SG = 27,
        WX_HP = 28,
        WX_FS = 47,

        YW_HP = 62,
        YW_MY = 63,
        /// <summary>
        /// -1 marks an unrecognised product, apart from NULL's 0.
        /// </summary>
        UnKnown = -1
    }

    public enum PayType
    {
        WeChat = 1,
        AliPay = 2,
        UnionPay = 3,
        Digital = 4,
        Other = 99
    }
}
