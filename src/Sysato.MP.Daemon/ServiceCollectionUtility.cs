/*
 * Wires up the two halves of the payment check. It adds a timer job that finds unpaid trades and
 * publishes check messages, and the caller's handler subclass that consumes those messages.
 */
using Sysato.Daemon;
using Sysato.MP.Domain;
using Sysato.MP.Domain.Domain;
using Sysato.MP.Domain.IntegratedMessages;
using Microsoft.EntityFrameworkCore;

namespace Sysato.MP.Daemon
{
    public static class ServiceCollectionUtility
    {
        /// <summary>
        /// The generic constraints make the handler use the same DbContext and trade types as the
        /// job, so both work on the same entity set. The builder is returned for chaining.
        /// </summary>
        public static ISysatoDaemonBuilder AddTenpayPayDaemon<TTenpayPayCheckMessageHandler, TDbContext, TTenantTrade>(
            this ISysatoDaemonBuilder builder)
            where TTenpayPayCheckMessageHandler : TenpayPayCheckMessageHandler<TDbContext, TTenantTrade>
            where TDbContext : DbContext
            where TTenantTrade : TenpayPayTrade
        {
            builder.AddTimerJob<TenpayCheckMessageFactoryJob<TDbContext, TTenantTrade>>();
            builder.AddMessageHandler<TTenpayPayCheckMessageHandler, TenpayPayCheckMessage>();
            return builder;
        }
    }
}
