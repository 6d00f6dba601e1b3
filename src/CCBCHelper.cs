/*
 * Drives a card-payment terminal through a native library call and records failed payments and
 * refunds. CcbcPay builds a fixed-width request, starts a BackgroundWorker that runs DoMisPos, and
 * polls for up to 30 seconds. The worker calls the native function, slices the 1024-byte reply
 * into a CCBCResponse by fixed offsets, and hands it back through the shared dicResult dictionary
 * and the WhetherRequestOK flag. SaveErrorOrder and SaveErrorRefundOrder store failed payments and
 * refunds in separate rows through the same business-layer object.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BelleLio.Common;
using BelleLio.Model;

namespace BelleLio.PayUI
{
    public class CCBCHelper
    {
        /// <summary>
        /// These trans codes go into the 2-character trans field of the request; CcbcPay also
        /// compares against the query and refund codes to choose what goes into pay_no.
        /// </summary>
        public static string TRANS_PAY = "06";
        public static string TRANS_QUERY = "19";
        public static string TRANS_REFUND = "18";

        /// <summary>
        /// The native side gets the request text and, through the ref to the first element, the
        /// address of the caller's byte buffer, which it fills with the reply.
        /// </summary>
        [DllImport("C:\\gmc\\bankpos.dll", EntryPoint = "mispos")]
        public static extern int mispos(string request, ref byte response);

        /// <summary>
        /// One shared instance is used by both SaveError methods to insert their rows.
        /// </summary>
        static Maticsoft.BLL.DBCCBCORDER_BEANBLL ccbcbll = new Maticsoft.BLL.DBCCBCORDER_BEANBLL();

        /// <summary>
        /// Returns one of three results: the parsed reply filed by the worker, a "-2" timeout
        /// response, or null if anything in this method throws.
        /// </summary>
        public static CCBCResponse CcbcPay(string orderid, decimal amount,string payno, string transtype)
        {
            try
            {
                CCBCRequest para = new CCBCRequest();
                para.trans = transtype;
                // Example: orderid "123" becomes 27 zeros followed by "123", which fills the
                // 30-character order field exactly.
                para.order_no = orderid.PadLeft(30, '0');
                // The amount is sent in hundredths. 12.34 becomes 1234 and is later zero-padded to
                // "000000001234". Convert.ToInt64 rounds halves to even, so 12.345 gives 1234.
                para.amount = Convert.ToInt64(amount * 100).ToString();
                if (transtype == TRANS_QUERY || transtype == TRANS_REFUND)
                {//查询，退款的情况下默认按照订单创建成功处理
                    // For query and refund the pay number is the same padded order number, so both
                    // 30-character fields carry the order id.
                    para.pay_no = orderid.PadLeft(30,'0');
                }
                else
                {
                    para.pay_no = payno;
                }
                // The guid keys this call's slot in dicResult, so a reply is matched to the call
                // that started it.
                para.guid = Guid.NewGuid().ToString();
                // The entry stays null until the worker files the reply, and it is removed when
                // this call stops waiting, so a worker that finishes later drops its reply.
                lock (dicResult) { dicResult.Add(para.guid, null); }
                // The flag must be cleared before the worker starts; otherwise a leftover true
                // from an earlier call would end the wait at once.
                WhetherRequestOK = false;
                var worker = new System.ComponentModel.BackgroundWorker();
                worker.DoWork += DoMisPos;
                worker.RunWorkerAsync(para);
                // DateTime ticks are 100-nanosecond units, so the difference converts directly to
                // a TimeSpan for the millisecond check.
                var start = DateTime.Now.Ticks;
                while (!WhetherRequestOK)
                {
                    var end = DateTime.Now.Ticks;
                    //转为毫秒判断 超时则退出循环
                    var elapsed = new TimeSpan(end - start);
                    // 30 * 1000 ms is the wait limit. The loop calls Common.Delay.Start(20)
                    // between checks.
                    if(elapsed.TotalMilliseconds > 30 * 1000)
                    {
                        break;
                    }
                    // 延迟阻塞方法
                    Common.Delay.Start(20);
                }
                // The reply is filed only if the worker finished within the 30 seconds.
                CCBCResponse result;
                lock (dicResult)
                {
                    result = dicResult[para.guid];
                    dicResult.Remove(para.guid);
                }
                if (result != null)
                {
                    return result;
                }
                else
                {
                    // A null entry means the worker never filed a reply within the wait, so the
                    // call reports "-2". Because the entry has already been removed, a later reply
                    // is dropped.
                    return new CCBCResponse() { resp_code = "-2", resp_msg = "dll请求超时" };
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Maps each pending request guid to its reply. It is accessed only under lock, from both
        /// the calling thread and the worker thread.
        /// </summary>
        static Dictionary<string, CCBCResponse> dicResult = new Dictionary<string, CCBCResponse>();
        /// <summary>
        /// This single static flag is shared by every call. It is set by FileResult and cleared at
        /// the start of each CcbcPay.
        /// </summary>
        static bool WhetherRequestOK = false;
        /// <summary>
        /// Runs on the BackgroundWorker thread. While the caller still waits, every path that does
        /// not throw files the reply in the dicResult entry for para.guid and then sets
        /// WhetherRequestOK, in that order, so the waiting loop finds the reply once it sees the flag.
        /// </summary>
        public static void DoMisPos(Object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var para = e.Argument as CCBCRequest;
            CCBCResponse response = null;
            try
            {
                // 1024 bytes holds the 726-byte reply layout that GetResponseByBytes reads: the
                // last field starts at 214 and is 512 bytes long.
                byte[] respByte = new byte[1024];

                string request = GetRequestStr(para);
                Common.LogManager.WriteLog("request：" + request + "\r\nrequestjson" + JsonConvert.SerializeObject(para));

                // This is a blocking call. It runs on the worker thread so the caller can apply
                // its own 30-second limit.
                mispos(request, ref respByte[0]);
                string resdata = Encoding.Default.GetString(respByte);
                Common.LogManager.WriteLog("response：" + resdata);
                // GetResponseByBytes catches its own parsing errors. Only failures before or after
                // it, such as in GetRequestStr or the native call, reach the catch below.
                response = GetResponseByBytes(respByte);
                FileResult(para.guid, response);

            }
            catch (Exception ex)
            {
                // The "-1" code is the same one GetResponseByBytes uses for a parse failure, so
                // callers see one code for any worker-side error.
                response = new CCBCResponse() { resp_code = "-1", resp_msg = "dll返回结果解析异常" };
                Common.LogManager.WriteErrLog("ccbcdll：", ex);
                FileResult(para.guid, response);
            }
        }

        // Files the reply and sets the flag only if the caller has not yet given up on this guid.
        private static void FileResult(string guid, CCBCResponse result)
        {
            lock (dicResult)
            {
                if (dicResult.ContainsKey(guid))
                {
                    dicResult[guid] = result;
                    WhetherRequestOK = true;
                }
            }
        }


        /// <summary>
        /// Builds a 643-character line from thirteen fields. The widths are 8, 8, 4, 2, 12, 8, 12,
        /// 6, 30, 30, 3, 8 and 512. PadLeft and PadRight only lengthen a value, so any value longer
        /// than its width makes the line longer and shifts every later field.
        /// </summary>
        private static string GetRequestStr(CCBCRequest req)
        {
            string result = "";
            result += req.posid.PadLeft(8, ' ');
            result += req.operid.PadLeft(8, ' ');
            result += req.shopid.PadLeft(4, ' ');
            result += req.trans.PadLeft(2, ' ');
            // Numeric fields (amount, order_no) are padded with zeros; text fields are padded with
            // spaces.
            result += req.amount.PadLeft(12, '0');
            result += req.old_date.PadLeft(8, ' ');
            result += req.old_reference.PadLeft(12, ' ');
            result += req.old_traceno.PadLeft(6, ' ');
            result += req.order_no.PadLeft(30, '0');
            // pay_no is the one field that is left-aligned and padded on the right.
            result += req.pay_no.PadRight(30, ' ');
            result += req.lrc.PadLeft(3, ' ');
            result += req.inst.PadLeft(8, ' ');
            result += req.remark1.PadLeft(512, ' ');
            return result;
        }

        /// <summary>
        /// Field offsets add up in order. Each field starts where the previous one ended, for
        /// example resp_code 0–1, bank_code 2–9, card_no 10–39. Every value has surrounding
        /// whitespace trimmed.
        /// </summary>
        private static CCBCResponse GetResponseByBytes(byte[] bytes)
        {
            CCBCResponse response = new CCBCResponse();
            try
            {
                // Skip and Take return fewer bytes instead of throwing when the array is short, so
                // this byte-based pass does not fail on length.
                response.resp_code = Encoding.Default.GetString(bytes.Skip(0).Take(2).ToArray()).Trim();
                response.bank_code = Encoding.Default.GetString(bytes.Skip(2).Take(8).ToArray()).Trim();
                response.card_no = Encoding.Default.GetString(bytes.Skip(10).Take(30).ToArray()).Trim();
                response.trace = Encoding.Default.GetString(bytes.Skip(40).Take(6).ToArray()).Trim();
                response.amount = Encoding.Default.GetString(bytes.Skip(46).Take(12).ToArray()).Trim();
                response.amount_sell = Encoding.Default.GetString(bytes.Skip(58).Take(12).ToArray()).Trim();
                response.resp_msg = Encoding.Default.GetString(bytes.Skip(70).Take(40).ToArray()).Trim();
                response.mc_id = Encoding.Default.GetString(bytes.Skip(110).Take(15).ToArray()).Trim();
                response.tm_no = Encoding.Default.GetString(bytes.Skip(125).Take(8).ToArray()).Trim();
                response.batch_no = Encoding.Default.GetString(bytes.Skip(133).Take(6).ToArray()).Trim();
                response.txndate = Encoding.Default.GetString(bytes.Skip(139).Take(8).ToArray()).Trim();
                response.txntime = Encoding.Default.GetString(bytes.Skip(147).Take(6).ToArray()).Trim();
                response.refdata = Encoding.Default.GetString(bytes.Skip(153).Take(12).ToArray()).Trim();
                response.authcode = Encoding.Default.GetString(bytes.Skip(165).Take(6).ToArray()).Trim();
                response.trans_type = Encoding.Default.GetString(bytes.Skip(171).Take(2).ToArray()).Trim();
                response.trans_name = Encoding.Default.GetString(bytes.Skip(173).Take(30).ToArray()).Trim();
                response.lrc = Encoding.Default.GetString(bytes.Skip(203).Take(3).ToArray()).Trim();
                response.inst = Encoding.Default.GetString(bytes.Skip(206).Take(8).ToArray()).Trim();
                response.remark1 = Encoding.Default.GetString(bytes.Skip(214).Take(512).ToArray()).Trim();
                try
                {
                    // This second pass slices the decoded string by character positions. Those
                    // positions match the byte offsets only when each byte decodes to exactly one
                    // character; when they don't match, Substring can throw, and the empty catch
                    // absorbs it.
                    var content = Encoding.Default.GetString(bytes);
                    CCBCResponse bak = new CCBCResponse();

                    bak.resp_code = content.Substring(0, 2).Trim();
                    bak.bank_code = content.Substring(2, 8).Trim();
                    bak.card_no = content.Substring(10, 30).Trim();
                    bak.trace = content.Substring(40, 6).Trim();
                    bak.amount = content.Substring(46, 12).Trim();
                    bak.amount_sell = content.Substring(58, 12).Trim();
                    bak.resp_msg = content.Substring(70, 40).Trim();
                    bak.mc_id = content.Substring(110, 15).Trim();
                    bak.tm_no = content.Substring(125, 8).Trim();
                    bak.batch_no = content.Substring(133, 6).Trim();
                    bak.txndate = content.Substring(139, 8).Trim();
                    bak.txntime = content.Substring(147, 6).Trim();
                    bak.refdata = content.Substring(153, 12).Trim();
                    bak.authcode = content.Substring(165, 6).Trim();
                    bak.trans_type = content.Substring(171, 2).Trim();
                    bak.trans_name = content.Substring(173, 30).Trim();
                    bak.lrc = content.Substring(203, 3).Trim();
                    bak.inst = content.Substring(206, 8).Trim();
                    bak.remark1 = content.Substring(214, 512).Trim();
                    Common.LogManager.WriteLog("responsetojsonbak：" + JsonConvert.SerializeObject(response));
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // This branch keeps any fields already set before the exception and overwrites
                // only the code and message.
                response.resp_code = "-1";
                response.resp_msg = "dll返回结果解析异常";
            }

            return response;
        }

        //记录异常订单
        public static void SaveErrorOrder(CreateOrderResult order, Cart cart, int type)
        {
            try
            {
                // Creates a payment row with SYN_TIME 0 and ORDERTYPE 1. Any exception from
                // building or adding the row is logged and not rethrown.
                Maticsoft.Model.DBCCBCORDER_BEANMODEL model = new Maticsoft.Model.DBCCBCORDER_BEANMODEL();
                model.ORDERID = order.orderid;
                model.CREATE_TIME = Convert.ToInt64(MainModel.getStampByDateTime(DateTime.Now));
                model.SYN_TIME = 0;
                model.CREATE_URL_IP = MainModel.URL;
                model.STATUS = type;//订单状态 0创建成功 -1失败超时 -2失败取消 -3失败超时-已扣款 -4成功 -5成功-退款 6查询中
                model.ORDERTITLE = cart.title;
                // The phone is filled only when there is a current member with a header record;
                // otherwise CUSTOMERPHONE is left unset.
                if(MainModel.CurrentMember!=null && MainModel.CurrentMember.memberheaderresponsevo != null)
                {
                    model.CUSTOMERPHONE = MainModel.CurrentMember.memberheaderresponsevo.mobile;
                }
                model.CASHPAYAMT = cart.cashpayamt;
                // Stores both parts of the split: the cash part from the cart and the card part
                // from the order result.
                model.CCBCPAYAMT = order.onlinepayamt;
                model.ORDERTYPE = 1;
                ccbcbll.Add(model);
            }
            catch(Exception e)
            {
                Common.LogManager.WriteErrLog("记录建行支付异常单异常", e);
            }
        }
        //记录异常退款订单
        public static void SaveErrorRefundOrder(Order order, RefundPara para,int type)
        {
            try
            {
                Maticsoft.Model.DBCCBCORDER_BEANMODEL model = new Maticsoft.Model.DBCCBCORDER_BEANMODEL();
                // A refund row uses the root order id when one is present, so it is keyed to the
                // same order as the payment. Otherwise it falls back to the order's own id.
                model.ORDERID = string.IsNullOrEmpty(order.rootorderid) ? order.orderid : order.rootorderid;
                model.CREATE_TIME = Convert.ToInt64(MainModel.getStampByDateTime(DateTime.Now));
                model.SYN_TIME = 0;
                model.CREATE_URL_IP = MainModel.URL;
                model.STATUS = type;//订单状态 0创建成功 -1失败超时 -2失败取消 -3失败超时-已扣款 -4成功 -5成功-退款
                model.ORDERTITLE = order.title;
                model.CUSTOMERPHONE = order.phone;
                // The refund parameters are stored in full as JSON, alongside the row's other
                // fields.
                model.ORDERJSON = JsonConvert.SerializeObject(para);
                // ORDERTYPE -1 marks a refund row; the payment rows above use 1.
                model.ORDERTYPE = -1;
                ccbcbll.Add(model);
            }
            catch (Exception e)
            {
                Common.LogManager.WriteErrLog("记录建行支付异常单异常", e);
            }
        }

    }

    /// <summary>
    /// Every field defaults to "", so GetRequestStr can pad fields that CcbcPay never sets, such as
    /// posid and remark1, without hitting null.
    /// </summary>
    public class CCBCRequest
    {
        public string posid { get; set; } = "";
        public string operid { get; set; } = "";
        public string shopid { get; set; } = "";
        public string trans { get; set; } = "";
        public string amount { get; set; } = "";
        public string old_date { get; set; } = "";
        public string old_reference { get; set; } = "";
        public string old_traceno { get; set; } = "";
        public string order_no { get; set; } = "";
        public string pay_no { get; set; } = "";
        public string lrc { get; set; } = "";
        public string inst { get; set; } = "";
        public string remark1 { get; set; } = "";
        public string guid { get; set; } = "";
    }

    /// <summary>
    /// Fields are named after the reply layout read in GetResponseByBytes and have no defaults. The
    /// timeout and error responses set only resp_code and resp_msg.
    /// </summary>
    public class CCBCResponse
    {
        public string resp_code { get; set; }
        public string bank_code { get; set; }
        public string card_no { get; set; }
        public string trace { get; set; }
        public string amount { get; set; }
        public string amount_sell { get; set; }
        public string resp_msg { get; set; }
        public string mc_id { get; set; }
        public string tm_no { get; set; }
        public string batch_no { get; set; }
        public string txndate { get; set; }
        public string txntime { get; set; }
        public string refdata { get; set; }
        public string authcode { get; set; }
        public string trans_type { get; set; }
        public string trans_name { get; set; }
        public string lrc { get; set; }
        public string inst { get; set; }
        public string remark1 { get; set; }
    }



    /// <summary>
    /// Holds an order id, its total, its cash and card amounts, a status and a phone number.
    /// </summary>
    public class CCBCOrder
    {
        public string orderid { get; set; }
        public decimal orderamt { get; set; }
        public decimal cashpayamt { get; set; }
        public decimal ccbcpayamt { get; set; }
        public int status { get; set; }
        public string phone { get; set; }
    }
}
