/*
 * Two POST endpoints read a JSON body and run MySQL statements through one static connection that
 * all requests share. Any exception becomes an ErrorResult. retrievestockout marks transactions as
 * retrieved with two updates that must run in order. stmtacct turns a stored-procedure result into
 * account statement rows with a running balance, returned as JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using MySqlConnector;
using TLibs;
using TWebApi;

namespace SyriVel.Controllers
{
    public class TransactionController : ApiController
    {
        private static readonly TConnection DataConnection = new TConnection();

        public class RequestRetrieveStockOut
        {
            public uint StockIn, StockOut;
        }

        [HttpPost]
        [Route("retrievestockout")]
        public async Task<IHttpActionResult> RetrieveStockOut()
        {
            try
            {
                var rq = await TWebUtil.RequestJson<RequestRetrieveStockOut>(Request);
                var p1 = TConnection.Parameter("stock_in", MySqlDbType.UInt32, rq.StockIn);
                var p2 = TConnection.Parameter("stock_out", MySqlDbType.UInt32, rq.StockOut);
                DataConnection.ExecNonQuery("update transaction inner join sale_po on sale_po.request = transaction.sale_request set retrieve = 1 where stock = @stock_in",
                    p1);
                // This must run after the first update. It copies each stock_in row's retrieve
                // flag to the stock_out row named by its push column, so it needs the flags just
                // set.
                DataConnection.ExecNonQuery("update transaction t1 inner join transaction t2 on t1.push = t2.id set t2.retrieve = t1.retrieve where t1.stock = @stock_in and t2.stock = @stock_out",
                    p1, p2);
                return Ok<object>(null);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        public class RequestStmtAcct
        {
            public uint Sub;
            public ushort Period;
        }

        [HttpPost]
        [Route("stmtacct")]
        public async Task<IHttpActionResult> StmtAcct()
        {
            try
            {
                var rq = await TWebUtil.RequestJson<RequestStmtAcct>(Request);
                List<string[]> lsArr = new List<string[]>();
                using (new PooledReader(DataConnection, out MySqlDataReader rd, "exec stmt_acct @acct", TConnection.Parameter("acct", MySqlDbType.UInt32, rq.Sub)))
                {
                    var prd = 0;
                    var bal = 0M;
                    while (rd.Read())
                    {
                        var rd_prd = rd.GetUInt16("period");
                        // A change of period adds a header row that holds only the description.
                        // Because prd starts at 0, a first row with period 0 gets no header.
                        if (rd_prd != prd)
                        {
                            lsArr.Add(new string[] { null, rd.GetString("description"), null, null, null, null });
                            prd = rd_prd;
                        }
                        var v = rd.GetDecimal("total");
                        bal += v;
                        // A positive total goes in the fifth column and a negative one goes, sign
                        // dropped, in the sixth. For example, totals 100 then -30 give balances
                        // 100 then 70.
                        lsArr.Add(new string[] { TConvert.DateIntStr(rd.GetInt32("date")), rd.GetByte("voch_type").ToString(), rd.GetInt32("voch_no").ToString(), v > 0M ? TString.FormatNum(v) : string.Empty, v < 0M ? TString.FormatNum(-v) : string.Empty, TString.FormatNum(bal) });
                    }
                    return Ok(JSON.Serialize(lsArr.ToArray()));
                }
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }
    }
}
