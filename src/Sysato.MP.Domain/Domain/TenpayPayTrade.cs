/*
 * Holds one Tenpay payment order, which starts as Created (1); MarkPaid moves it to Paid (2) and
 * records the paid time and transaction id.
 */
using Sysato.MP.Domain.Enumerations;

namespace Sysato.MP.Domain.Domain
{
    public abstract class TenpayPayTrade
    {
        public string Code { get; set; }
        public string MerchantId { get; set; }
        public string WeixinAppId { get; set; }
        public string WeixinSubAppId { get; set; }
        public int Status { get; set; } = TenpayTradeStatus.Created.Id;
        public DateTime? NextCheckTime { get; set; }
        public DateTime? PaidTime { get; set; }
        public string TransactionId { get; set; }

        public DateTime GetNextCheckAt()
        {
            // Ignores the trade's state: always one minute after the current local time.
            return DateTime.Now.AddMinutes(1);
        }

        public void MarkPaid(DateTime time, string transactionId)
        {
            Status = TenpayTradeStatus.Paid.Id;
            PaidTime = time;
            TransactionId = transactionId;
        }
    }
}
