/*
 * Defines the two status values, Created = 1 and Paid = 2.
 */
namespace Sysato.MP.Domain.Enumerations
{
    public class TenpayTradeStatus(int id)
    {
        public static readonly TenpayTradeStatus Created = new(1);
        public static readonly TenpayTradeStatus Paid = new(2);

        public int Id { get; } = id;
    }
}
