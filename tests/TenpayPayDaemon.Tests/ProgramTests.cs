/*
 * Seeds trades A and B, pays only A through the stub client and runs one pass, then expects a
 * 5-second sleep, A marked Paid with transaction TX-A, and B left Created.
 */
using Microsoft.Extensions.DependencyInjection;
using Moonlit.Weixin.Tenpay;
using Sysato.MP.Domain.Enumerations;
using Xunit;

namespace TenpayPayDaemon.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task Run_MarksPaidTradeAndChecksUnpaidLater()
        {
            var provider = Program.Start("A", "B");
            TenpayClient.Pay("A", "TX-A");

            Assert.Equal(TimeSpan.FromSeconds(5), await Program.Run(provider));

            var trades = provider.CreateScope().ServiceProvider.GetRequiredService<ShopDbContext>().Trades
                .ToDictionary(x => x.Code);
            Assert.Equal(TenpayTradeStatus.Paid.Id, trades["A"].Status);
            Assert.Equal("TX-A", trades["A"].TransactionId);
            Assert.Equal(TenpayTradeStatus.Created.Id, trades["B"].Status);
            // B was seeded due now, so a later NextCheckTime shows the pass rescheduled it.
            Assert.True(trades["B"].NextCheckTime > DateTime.Now);
        }
    }
}
