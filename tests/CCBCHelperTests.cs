/*
 * Checks that the two save helpers write the expected row into the shared SQLite file and that
 * CcbcPay returns the expected reply fields. It reads rows back directly with SQL rather than
 * through the DAL. MainModel.URL and CurrentMember are static, so each test sets them before use.
 */
using System;
using BelleLio.Common;
using BelleLio.Model;
using BelleLio.PayUI;
using Mono.Data.Sqlite;
using Xunit;

namespace BelleLio.Tests
{
    public class CCBCHelperTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with this URL, which the
        /// rows record as CREATE_URL_IP.
        /// </summary>
        public CCBCHelperTests()
        {
            MainModel.URL = "http://localhost:8080/";
        }

        // Reads back the newest row filed under the order id.
        private static object[] ReadRow(string orderid)
        {
            // Rows build up across runs in the same file, so each test uses fresh GUID order ids
            // to keep its rows apart.
            using (var conn = new SqliteConnection("Data Source=" + Maticsoft.DAL.DBCCBCORDER_BEAN.DbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand("SELECT ORDERID, ORDERTITLE, CASHPAYAMT, CCBCPAYAMT, STATUS, CREATE_URL_IP, ORDERTYPE, CUSTOMERPHONE, ORDERJSON, CREATE_TIME"
                    + " FROM DBCCBCORDER_BEAN WHERE ORDERID = @id ORDER BY ID DESC LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@id", orderid);
                using (var reader = cmd.ExecuteReader())
                {
                    // Fails the test here if the save wrote nothing under that id.
                    Assert.True(reader.Read(), "no row for " + orderid);
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    return row;
                }
            }
        }

        [Fact]
        public void SaveErrorOrderRecordsThePayment()
        {
            string orderid = Guid.NewGuid().ToString("N");
            MainModel.CurrentMember = new Member { memberheaderresponsevo = new MemberHeaderResponseVo { mobile = "13800000000" } };
            long before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            CCBCHelper.SaveErrorOrder(new CreateOrderResult { orderid = orderid, onlinepayamt = 12.34m },
                new Cart { title = "cart", cashpayamt = 5.5m }, -3);
            var row = ReadRow(orderid);
            // SQLite integers come back as Int64, hence -3L and 1L. A payment row leaves ORDERJSON
            // NULL.
            Assert.Equal(new object[] { orderid, "cart", 5.5m, 12.34m, -3L, "http://localhost:8080/", 1L, "13800000000", DBNull.Value },
                new[] { row[0], row[1], Convert.ToDecimal(row[2]), Convert.ToDecimal(row[3]), row[4], row[5], row[6], row[7], row[8] });
            // CREATE_TIME must fall between the Unix milliseconds taken before the save and those
            // taken just after it.
            Assert.InRange((long)row[9], before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            // Without a logged-in member the phone stays empty.
            MainModel.CurrentMember = null;
            CCBCHelper.SaveErrorOrder(new CreateOrderResult { orderid = orderid }, new Cart { title = "cart" }, -1);
            Assert.Equal(DBNull.Value, ReadRow(orderid)[7]);
        }

        [Fact]
        public void SaveErrorRefundOrderRecordsTheRefund()
        {
            string root = Guid.NewGuid().ToString("N"), orderid = Guid.NewGuid().ToString("N");
            CCBCHelper.SaveErrorRefundOrder(new Order { orderid = orderid, rootorderid = root, title = "refund", phone = "13900000000" },
                new RefundPara { orderid = orderid }, -5);
            var row = ReadRow(root);
            // The refund row stores ORDERTYPE -1 and the refund request as JSON, for example
            // {"orderid":"<id>"}.
            Assert.Equal(new object[] { root, "refund", -5L, "http://localhost:8080/", -1L, "13900000000", "{\"orderid\":\"" + orderid + "\"}" },
                new[] { row[0], row[1], row[4], row[5], row[6], row[7], row[8] });

            // Without a root order id the refund is filed under its own order id.
            CCBCHelper.SaveErrorRefundOrder(new Order { orderid = orderid }, new RefundPara { orderid = orderid }, -1);
            Assert.Equal(orderid, ReadRow(orderid)[0]);
        }

        [Fact]
        public void CcbcPayPaysTheAmount()
        {
            // 12.34 is expected as 1234 padded to 12 digits; remark1 is the order id left-padded
            // with '0' to 30 characters, then the payment id.
            var reply = CCBCHelper.CcbcPay("20261213001", 12.34m, "PAY001", CCBCHelper.TRANS_PAY);
            Assert.Equal(new[] { "00", "000000001234", "06", "20261213001".PadLeft(30, '0') + "PAY001" },
                new[] { reply.resp_code, reply.amount, reply.trans_type, reply.remark1 });

            // A call that outlasts the 30-second wait reports a timeout, and the next call still
            // waits for its own reply although the earlier one comes in meanwhile.
            Environment.SetEnvironmentVariable("BANKPOS_DELAY_MS", "31000");
            try
            {
                // A 31000 ms delay passes the 30-second wait, so the expected code is -2.
                Assert.Equal("-2", CCBCHelper.CcbcPay("20261213003", 1m, "PAY003", CCBCHelper.TRANS_PAY).resp_code);
                Environment.SetEnvironmentVariable("BANKPOS_DELAY_MS", "3000");
                // The later call must carry its own ids in remark1, not those of the timed-out
                // call whose reply arrives meanwhile.
                reply = CCBCHelper.CcbcPay("20261213004", 1m, "PAY004", CCBCHelper.TRANS_PAY);
                Assert.Equal(new[] { "00", "20261213004".PadLeft(30, '0') + "PAY004" }, new[] { reply.resp_code, reply.remark1 });
            }
            finally
            {
                // Cleared in finally so later tests are not slowed even when an assert fails.
                Environment.SetEnvironmentVariable("BANKPOS_DELAY_MS", null);
            }
        }

        [Theory]
        [InlineData("19")]
        [InlineData("18")]
        public void CcbcPayQueriesAndRefundsByOrderId(string trans)
        {
            var reply = CCBCHelper.CcbcPay("20261213002", 12.34m, "PAY002", trans);
            string padded = "20261213002".PadLeft(30, '0');
            // For these two kinds, remark1 is expected to hold the padded order id twice.
            Assert.Equal(new[] { "00", trans, padded + padded }, new[] { reply.resp_code, reply.trans_type, reply.remark1 });
        }
    }
}
