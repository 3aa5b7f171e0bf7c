// Stand-in for the Moonlit libraries and the Tenpay server: only what the daemon calls.
using Moonlit.Weixin.Tenpay.Pay;

namespace Moonlit.DependencyInjection
{
    public interface IScopedDependency
    {
    }
}

namespace Moonlit.Data
{
    public interface IUnitOfWork
    {
        Task CommitAsync();
    }
}

namespace Moonlit.Messaging
{
    public interface IMessageTopic
    {
        Task PublishAsync(object message);
    }

    public class MessageTopic : Queue<object>, IMessageTopic
    {
        public Task PublishAsync(object message)
        {
            Enqueue(message);
            return Task.CompletedTask;
        }
    }
}

namespace Moonlit.Weixin.Tenpay
{
    public interface ITenpayClientFactory
    {
        TenpayClient GetTenpayClient(string merchantId);
    }

    public class TenpayClientFactory : ITenpayClientFactory
    {
        public TenpayClient GetTenpayClient(string merchantId)
        {
            return new TenpayClient {MerchantId = merchantId};
        }
    }

    public class TenpayClient
    {
        /// <summary>
        /// Unlike the real client, which queries the Tenpay server, payments live in a static
        /// dictionary shared by every client, so MerchantId and the other request fields play no
        /// part in ExecuteXml's answer.
        /// </summary>
        private static readonly Dictionary<string, (string TransactionId, DateTime Time)> Payments = new();
        public string MerchantId, SubMerchantId;

        public static void Pay(string outTradeNo, string transactionId)
        {
            Payments[outTradeNo] = (transactionId, DateTime.Now);
        }

        public Task<PayOrderQueryResponse> ExecuteXml(PayOrderQueryRequest request)
        {
            var paid = Payments.TryGetValue(request.OutTradeNo, out var payment);
            return Task.FromResult(paid
                ? new PayOrderQueryResponse {ReturnCode = "SUCCESS", ResultCode = "SUCCESS",
                    TradeState = TradeState.Success, TransactionId = payment.TransactionId, TimeEnd = payment.Time}
                : new PayOrderQueryResponse {ReturnCode = "SUCCESS", ResultCode = "FAIL", ErrCode = "ORDERNOTEXIST"});
        }
    }
}

namespace Moonlit.Weixin.Tenpay.Pay
{
    public enum TradeState
    {
        NotPay,
        Success
    }

    public class PayOrderQueryRequest
    {
        public string AppId, SubAppId, MerchantId, Nonce, SubMerchantId, OutTradeNo;
    }

    public class PayOrderQueryResponse
    {
        public string ReturnCode, ReturnMessage, ResultCode, ErrCode, ErrCodeDes, TransactionId;
        public TradeState TradeState;
        public DateTime TimeEnd;

        public bool IsReturnCodeSuccess()
        {
            return ReturnCode == "SUCCESS";
        }

        public bool IsResultCodeSuccess()
        {
            return ResultCode == "SUCCESS";
        }
    }
}
