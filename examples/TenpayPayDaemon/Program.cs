/*
 * Runs a Tenpay payment-check daemon in one process over an in-memory EF Core store. Start
 * registers services on Program, which is both the service collection and the daemon builder, and
 * seeds one trade per code. Each Run pass executes the timer job in a fresh scope, then drains the
 * MessageTopic queue into the scoped TenpayPayCheckMessage handler, and returns the delay before
 * the next pass. Main repeats Run forever, waiting that delay between passes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Moonlit.Data;
using Moonlit.Messaging;
using Moonlit.Weixin.Tenpay;
using Sysato.BackgroundMessage;
using Sysato.BackgroundTimer;
using Sysato.Daemon;
using Sysato.MP.Daemon;
using Sysato.MP.Domain.Domain;
using Sysato.MP.Domain.IntegratedMessages;

namespace TenpayPayDaemon
{
    public class Trade : TenpayPayTrade
    {
        /// <summary>
        /// EF Core treats a property named Id as the primary key by convention, and the base class
        /// has no key.
        /// </summary>
        public int Id { get; set; }
    }

    public class ShopDbContext(DbContextOptions<ShopDbContext> options) : DbContext(options), IUnitOfWork
    {
        public DbSet<Trade> Trades { get; set; }

        /// <summary>
        /// Resolved as IUnitOfWork in the same scope, so committing saves whatever this context
        /// tracks; the change count is dropped.
        /// </summary>
        public Task CommitAsync()
        {
            return SaveChangesAsync();
        }
    }

    public class TradeCheckHandler(ShopDbContext db, ITenpayClientFactory tenpayClientFactory,
        ILoggerFactory loggerFactory, IUnitOfWork unitOfWork)
        : TenpayPayCheckMessageHandler<ShopDbContext, Trade>(db, tenpayClientFactory, loggerFactory, unitOfWork)
    {
        protected override void OnPaid(TenpayPayTrade tenpayPayTrade)
        {
            Console.WriteLine($"Paid: {tenpayPayTrade.Code}");
        }
    }

    public class Program : ServiceCollection, ISysatoDaemonBuilder
    {
        /// <summary>
        /// The explicit builder members register daemon timer jobs and message handlers as scoped
        /// services on this same collection.
        /// </summary>
        void ISysatoDaemonBuilder.AddTimerJob<TJob>()
        {
            this.AddScoped<ITimerJob, TJob>();
        }

        void ISysatoDaemonBuilder.AddMessageHandler<THandler, TMessage>()
        {
            this.AddScoped<IMessageHandler<TMessage>, THandler>();
        }

        public static ServiceProvider Start(params string[] codes)
        {
            var services = new Program();
            services.AddLogging(x => x.AddConsole());
            services.AddDbContext<ShopDbContext>(x => x.UseInMemoryDatabase("shop"));
            // Forwarding to the scoped context makes the handler's db and unitOfWork one instance
            // within a scope.
            services.AddScoped<IUnitOfWork>(x => x.GetRequiredService<ShopDbContext>());
            services.AddSingleton<IMessageTopic, MessageTopic>();
            services.AddSingleton<ITenpayClientFactory, TenpayClientFactory>();
            services.AddTenpayPayDaemon<TradeCheckHandler, ShopDbContext, Trade>();
            var provider = services.BuildServiceProvider();
            // Seeding uses its own scope, disposed when Start returns; the rows stay in the named
            // in-memory store for later scopes.
            using var scope = provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ShopDbContext>();
            db.Trades.AddRange(codes.Select(x => new Trade {Code = x, MerchantId = "M", NextCheckTime = DateTime.Now}));
            db.SaveChanges();
            return provider;
        }

        public static async Task<TimeSpan> Run(IServiceProvider provider)
        {
            using var scope = provider.CreateScope();
            var job = scope.ServiceProvider.GetRequiredService<ITimerJob>();
            // Preloading the fail sleep means an exception from Execute still yields a delay, and
            // queued messages are still drained.
            var sleep = job.GetFailSleep();
            try
            {
                sleep = (await job.Execute(new TimerJobExecuteContext(), default)).Sleep;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            // The cast holds because the singleton is registered as MessageTopic; messages
            // enqueued while handling are also dequeued, so a pass ends only when the queue is
            // empty.
            var topic = (MessageTopic)provider.GetRequiredService<IMessageTopic>();
            while (topic.TryDequeue(out var message))
            {
                await scope.ServiceProvider.GetRequiredService<IMessageHandler<TenpayPayCheckMessage>>()
                    .Handle(new HandleContext<TenpayPayCheckMessage>((TenpayPayCheckMessage)message), default);
            }

            return sleep;
        }

        public static async Task Main(string[] args)
        {
            // Command-line arguments are the trade codes to seed.
            var provider = Start(args);
            while (true)
            {
                await Task.Delay(await Run(provider));
            }
        }
    }
}
