/*
 * Carries the Code of one trade to check for payment.
 */
namespace Sysato.MP.Domain.IntegratedMessages
{
    public class TenpayPayCheckMessage
    {
        public string Code { get; set; }
    }
}
