/*
 * Handles a check message by loading the pay trade by its code and querying the payment service
 * for that order's state. If the service reports success with a transaction id, the trade is
 * marked paid and the subclass's OnPaid hook runs, then the unit of work is committed. Every path
 * returns true, including a missing trade, a trade no longer Created and a failed query; a failed
 * query is only logged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sysato.BackgroundMessage;
using Sysato.MP.Domain;
using Sysato.MP.Domain.Domain;
using Sysato.MP.Domain.Enumerations;
using Sysato.MP.Domain.IntegratedMessages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Moonlit.Data;
using Moonlit.DependencyInjection;
using Moonlit.Weixin.Tenpay;
using Moonlit.Weixin.Tenpay.Pay;

namespace Sysato.MP.Daemon
{
    /// <summary>
    /// Subclasses supply OnPaid. The type parameters must match the ones given to the factory job
    /// so both read the same trade set.
    /// </summary>
    public abstract class TenpayPayCheckMessageHandler<TDbContext, T> : IMessageHandler<TenpayPayCheckMessage>,
        IScopedDependency
        where TDbContext : DbContext
        where T : TenpayPayTrade
    {
        private readonly TDbContext _db;
        private readonly ITenpayClientFactory _tenpayClientFactory;
        private readonly IUnitOfWork _unitOfWork;
        private ILogger _logger;

        public TenpayPayCheckMessageHandler(TDbContext db, ITenpayClientFactory tenpayClientFactory,
            ILoggerFactory loggerFactory,
            IUnitOfWork unitOfWork)
        {
            _db = db;
            _tenpayClientFactory = tenpayClientFactory;
            _unitOfWork = unitOfWork;
            _logger = loggerFactory.CreateLogger(GetType());
        }

        public async Task<bool> Handle(HandleContext<TenpayPayCheckMessage> args, CancellationToken cancellationToken)
        {
            TenpayPayTrade payTrade = _db.Set<T>().FirstOrDefault(x => x.Code == args.Message.Code);
            if (payTrade == null)
            {
                return true;
            }

            // A trade already past Created, for example one paid by an earlier check, is skipped,
            // so duplicate messages change nothing.
            if (payTrade.Status != TenpayTradeStatus.Created.Id)
            {
                return true;
            }

            // The client is chosen by the trade's merchant id, and the request carries the
            // client's own merchant and sub-merchant ids.
            var tenpayClient = _tenpayClientFactory.GetTenpayClient(payTrade.MerchantId);

            var response = await tenpayClient.ExecuteXml(new PayOrderQueryRequest
            {
                AppId = payTrade.WeixinAppId,
                SubAppId = payTrade.WeixinSubAppId,
                MerchantId = tenpayClient.MerchantId,
                Nonce = Guid.NewGuid().ToString("N"),
                SubMerchantId = tenpayClient.SubMerchantId,
                OutTradeNo = payTrade.Code,
            });

            // Both the return code and the result code must report success. Otherwise both code
            // pairs are logged and the trade stays Created, so the job publishes it again at its
            // next check time.
            if (!response.IsResultCodeSuccess() || !response.IsReturnCodeSuccess())
            {
                _logger.LogError(
                    $"检查微信支付{payTrade.Code}出错:{response.ReturnCode}:{response.ReturnMessage}");
                _logger.LogError(
                    $"检查微信支付{payTrade.Code}出错:{response.ErrCode}:{response.ErrCodeDes}");
                return true;
            }

            // Any other trade state, or a success without a transaction id, leaves the trade
            // unchanged.
            if (response.TradeState == TradeState.Success && !string.IsNullOrWhiteSpace(response.TransactionId))
            {
                var transactionId = response.TransactionId;
                var time = response.TimeEnd;

                payTrade.MarkPaid(time, transactionId);
                // OnPaid runs after MarkPaid and before the commit below.
                OnPaid(payTrade);
            }

            await _unitOfWork.CommitAsync();
            return true;
        }

        protected abstract void OnPaid(TenpayPayTrade tenpayPayTrade);
    }
}
