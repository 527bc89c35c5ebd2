/*
 * Plain data holder with no logic. Every field, prices and device count included, is a string, so
 * any formatting or arithmetic falls to the code that reads it.
 */
namespace Renmenia.Models
{
    // One plan of the recharge page, with its pay links.
    public class ProductData
    {
        public string Title { get; set; }
        public string MonthPriceUS { get; set; }
        public string MonthPriceCN { get; set; }
        public string Devices { get; set; }
        public string TotalPriceUS { get; set; }
        public string TotalPriceCN { get; set; }
        /// <summary>
        /// Each payment method has its own link field, so adding a method means adding a property
        /// here.
        /// </summary>
        public string URLCard { get; set; }
        public string URLPaypal { get; set; }
        public string URLAlipay { get; set; }
        public string URLBitpay { get; set; }
        public string URLKakaopay { get; set; }
        public string URLDanapay { get; set; }
        public string URLWechatpay { get; set; }
        public string URLApplepay { get; set; }
        public string URLGooglepay { get; set; }
        public string PriceDetail { get; set; }
    }
}
