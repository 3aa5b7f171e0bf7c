/*
 * Polls the database for pay trades still in Created status whose next check time has passed, and
 * publishes a check message for each one. The handler in the companion file consumes these
 * messages. Each trade's next check time is then moved forward and saved, so the next poll skips
 * it until that new time comes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sysato.BackgroundTimer;
using Sysato.MP.Domain.Domain;
using Sysato.MP.Domain.Enumerations;
using Sysato.MP.Domain.IntegratedMessages;
using Microsoft.EntityFrameworkCore;
using Moonlit.DependencyInjection;
using Moonlit.Messaging;

namespace Sysato.MP.Daemon
{
    public class TenpayCheckMessageFactoryJob<TDbContext, T> : ITimerJob, IScopedDependency
        where TDbContext : DbContext
        where T : TenpayPayTrade
    {
        private readonly TDbContext _dbContext;
        private readonly IMessageTopic _messageTopic;

        public TenpayCheckMessageFactoryJob(TDbContext dbContext, IMessageTopic messageTopic)
        {
            _dbContext = dbContext;
            _messageTopic = messageTopic;
        }

        public async Task<TimerJobExecuteResult> Execute(TimerJobExecuteContext context,
            CancellationToken cancellationToken)
        {
            var time = DateTime.Now;
            // At most 100 due trades are taken per run. Any remainder is picked up on a later run,
            // which is requested 5 seconds out.
            var list = _dbContext.Set<T>()
                .Where(p => p.NextCheckTime != null &&
                            p.NextCheckTime < time &&
                            p.Status == TenpayTradeStatus.Created.Id)
                .Take(100)
                .ToList();

            foreach (var item in list)
            {
                await _messageTopic.PublishAsync(new TenpayPayCheckMessage {Code = item.Code});
                // Saving after each publish means a failure midway leaves the earlier trades
                // already rescheduled. A trade whose publish succeeded but whose save failed can
                // be published again.
                item.NextCheckTime = item.GetNextCheckAt();
                await _dbContext.SaveChangesAsync(cancellationToken);
            }

            return TimerJobExecuteResult.Next(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Returns 5 seconds, the same interval that Execute requests after a normal run.
        /// </summary>
        public TimeSpan GetFailSleep()
        {
            return TimeSpan.FromSeconds(5);
        }
    }
}
