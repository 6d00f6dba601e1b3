/*
 * Runs three transaction kinds for one order id through CCBCHelper.CcbcPay and prints each reply,
 * then files one abnormal payment and one abnormal refund and prints the database file that holds
 * them. MainModel.URL is set first because the saved rows copy it.
 */
using System;
using BelleLio.Common;
using BelleLio.Model;
using BelleLio.PayUI;

namespace BelleLio.Example
{
    public class Program
    {
        public static void Main()
        {
            MainModel.URL = "http://localhost/";
            // The id comes from local time to the second, so two runs within one second share an
            // id.
            string orderid = DateTime.Now.ToString("yyyyMMddHHmmss");
            foreach (string trans in new[] { CCBCHelper.TRANS_PAY, CCBCHelper.TRANS_QUERY, CCBCHelper.TRANS_REFUND })
            {
                CCBCResponse reply = CCBCHelper.CcbcPay(orderid, 12.34m, "P" + orderid, trans);
                Console.WriteLine("{0}: {1} {2} amount {3} trans {4}", trans, reply.resp_code, reply.resp_msg, reply.amount, reply.trans_type);
            }
            // The final -1 lands in the row's STATUS column.
            CCBCHelper.SaveErrorOrder(new CreateOrderResult { orderid = orderid, onlinepayamt = 12.34m },
                new Cart { title = "example order", cashpayamt = 0m }, -1);
            CCBCHelper.SaveErrorRefundOrder(new Order { orderid = orderid, title = "example order" },
                new RefundPara { orderid = orderid }, -1);
            Console.WriteLine("recorded one abnormal payment and one abnormal refund in " + Maticsoft.DAL.DBCCBCORDER_BEAN.DbFile);
        }
    }
}
