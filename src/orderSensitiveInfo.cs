namespace Torvoza.Brineren.Api.WeixinVideoShopSafe
{
    /// <summary>
    /// Buyer shipping details for one order; Decrypt fills only the name, phone and address fields.
    /// </summary>
    public class orderSensitiveInfo
    {
        /// <summary>
        /// 交易单号（给日志看）
        /// </summary>
        public string OrderNo { get; set; }

        /// <summary>
        /// 线上订单号（retdata.trd_list.eorder_id的值）
        /// </summary>
        public string EOrderID { get; set; }
        /// <summary>
        /// 收货地址
        /// </summary>
        public string ReceiverAddress { get; set; }

        /// <summary>
        /// 收件人
        /// </summary>
        public string ReceiverName { get; set; }

        /// <summary>
        /// 手机
        /// </summary>
        public string ReceiverMobile { get; set; }

        /// <summary>
        /// 固定电话
        /// </summary>
        public string ReceiverPhone { get; set; }

        /// <summary>
        /// 订单关键字
        /// </summary>
        public string KeyWord { get; set; }
        /// <summary>
        /// 手机脱敏关键词
        /// </summary>
        public string KeyWordByPhone { get; set; }

        /// <summary>
        /// 文本脱敏关键词
        /// </summary>
        public string KeyWordByText { get; set; }

        public string startDate { get; set; }
        public string endDate { get; set; }

        public orderSensitiveInfo Clone()
        {
            // Shallow copy; all fields are strings, so the copy shares no state that can change.
            return this.MemberwiseClone() as orderSensitiveInfo;
        }
    }
}
