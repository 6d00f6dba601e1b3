/*
 * Plain data carriers for orders, carts, members and refund requests; the save helpers copy their
 * fields into abnormal-order rows.
 */
namespace BelleLio.Model
{
    public class CreateOrderResult
    {
        public string orderid { get; set; }
        public decimal onlinepayamt { get; set; }
    }

    public class Cart
    {
        public string title { get; set; }
        public decimal cashpayamt { get; set; }
    }

    public class Order
    {
        public string orderid { get; set; }
        /// <summary>
        /// The tests expect a refund row to be filed under this id when it is set, and under
        /// orderid otherwise.
        /// </summary>
        public string rootorderid { get; set; }
        public string title { get; set; }
        public string phone { get; set; }
    }

    public class Member
    {
        public MemberHeaderResponseVo memberheaderresponsevo { get; set; }
    }

    public class MemberHeaderResponseVo
    {
        public string mobile { get; set; }
    }

    /// <summary>
    /// The refund request: the order id it refunds.
    /// </summary>
    public class RefundPara
    {
        public string orderid { get; set; }
    }
}
