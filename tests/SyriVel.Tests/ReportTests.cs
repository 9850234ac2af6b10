/*
 * Integration tests that post JSON to report and bookkeeping routes through Web and check the rows
 * or JSON that come back. Each test seeds rows under random keys and reads them back with SQL. The
 * tests then delete those rows, some of them inside finally blocks. Positional SQL parameters let
 * the seeding strings refer to their arguments by index.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TLibs;
using Xunit;

namespace SyriVel.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Shared source of random keys, so each run seeds and asserts on rows of its own.
        /// </summary>
        static readonly Random rnd = new Random();

        static (string, object)[] Pars(object[] values) => values.Select((v, i) => ("@" + i, v)).ToArray();
        static void Exec(string sql, params object[] values) => Web.Exec(sql, Pars(values));
        /// <summary>
        /// Convert.ToString turns a null result into an empty string rather than null.
        /// </summary>
        static string Scalar(string sql, params object[] values) => Convert.ToString(Web.Scalar(sql, Pars(values)));
        /// <summary>
        /// Compact JSON with no whitespace, so a response can be compared with a literal string.
        /// </summary>
        static string Flat(JToken token) => token.ToString(Formatting.None);

        /// <summary>
        /// Removes the test's rows of the shared tables: item codes @0, @1 and stations @2, @3.
        /// </summary>
        static void Clean(params object[] ids)
        {
            // Every DELETE gets the same array, so callers must put two item codes at positions 0
            // and 1 and two station ids at positions 2 and 3. Tests call this both before seeding
            // and in finally.
            foreach (string table in new[] { "Items WHERE Code IN (@0, @1)", "Stations WHERE Id IN (@2, @3)", "Rates WHERE Station IN (@2, @3)", "Movements WHERE Station IN (@2, @3) OR Code IN (@0, @1)" })
                Exec("DELETE FROM " + table, ids);
        }

        [Fact]
        public void MarkValueAndMarkTimeWriteTheGivenRows()
        {
            // All three rows share this stock value; Rows() reads back only them, ordered by id,
            // as retrieve:sale_request:push.
            int stock = rnd.Next(1 << 30, int.MaxValue);
            long[] ids = Enumerable.Range(0, 3).Select(i => long.Parse(Scalar("INSERT INTO transaction (stock) VALUES (@0); SELECT LAST_INSERT_ID()", stock))).ToArray();
            string Rows() => Scalar("SELECT GROUP_CONCAT(CONCAT_WS(':', retrieve, sale_request, push) ORDER BY id) FROM transaction WHERE stock=@0", stock);

            // Only the first two ids are sent, so the third row must stay 0:0:0 while the others
            // get retrieve 1 and user 77.
            Web.PostJson("markvalue", new { TableName = "transaction", Field = "retrieve", Value = 1, UserField = "sale_request", User = 77, IdArr = ids.Take(2) });
            Assert.Equal("1:77:0,1:77:0,0:0:0", Rows());

            int before = TConvert.ToDateMin(DateTime.Now);
            var items = new[] { new { Id = ids[0], Checked = 1 }, new { Id = ids[1], Checked = 0 } };
            // The second item has Checked 0, yet the expected rows show it also gets user 88; only
            // its push stays 0.
            Assert.Equal("2 item(s) saved.", (string)Web.PostJson("marktime", new { TableName = "transaction", Field = "push", UserField = "sale_request", User = 88, Items = items }));
            string[] rows = Rows().Split(',');
            int time = int.Parse(rows[0].Split(':')[2]);
            // The stamped push value must lie between TConvert.ToDateMin taken just before the
            // call and just after it.
            Assert.InRange(time, before, TConvert.ToDateMin(DateTime.Now));
            Assert.Equal(new[] { "1:88:" + time, "1:88:0", "0:0:0" }, rows);
            Exec("DELETE FROM transaction WHERE stock=@0", stock);
        }

        [Fact]
        public void SignatoriesAreSavedInPlaceOfTheOldOnes()
        {
            var key = new { UserId = rnd.Next(1 << 30, int.MaxValue), UserType = 2, ActForm = 9 };
            // Widths are sent as strings such as "120" but come back as numbers, and No is each
            // entry's zero-based position in Data.
            Web.PostJson("savesignatories", new { key.UserId, key.UserType, key.ActForm, Data = new[] { new[] { "Ann", "Clerk", "Prepared", "120" }, new[] { "Bob", "Boss", "Approved", "80" } } });
            Assert.Equal("[{\"No\":0,\"Name\":\"Ann\",\"Position\":\"Clerk\",\"Heading\":\"Prepared\",\"Width\":120},{\"No\":1,\"Name\":\"Bob\",\"Position\":\"Boss\",\"Heading\":\"Approved\",\"Width\":80}]",
                Flat(Web.PostJson("getsignatories", key)));
            // Saving one entry for the same key must leave only that entry, so the earlier Ann and
            // Bob rows are replaced, not merged.
            Web.PostJson("savesignatories", new { key.UserId, key.UserType, key.ActForm, Data = new[] { new[] { "Cy", "Head", "Noted", "60" } } });
            Assert.Equal("[{\"No\":0,\"Name\":\"Cy\",\"Position\":\"Head\",\"Heading\":\"Noted\",\"Width\":60}]", Flat(Web.PostJson("getsignatories", key)));
            Exec("DELETE FROM setupsignatories WHERE usrid=@0", key.UserId);
        }

        [Fact]
        public void DbCheckRepairChecksRepairsFailuresAndThenWaits()
        {
            // The body is a plain-text list of table names; the second name does not exist as a
            // table.
            HttpResponseMessage Check() => Web.Send(HttpMethod.Post, "dbcheckrepair", new StringContent("setupsignatories, nosuch_table"));
            JToken rows = Web.Json(Check());
            // The first call may also return null, so the row checks run only when rows come back.
            // The call after it must always return null.
            if (rows.Type != JTokenType.Null)
            {
                // The first row is the check of the existing table, with status OK.
                Assert.Equal("users.setupsignatories|check|status|OK", string.Join("|", rows[0]));
                // For the missing table, the remaining rows must be a check error and status
                // followed by a repair error and status, in that order.
                Assert.Equal("check:Error,check:status,repair:Error,repair:status", string.Join(",", rows.Skip(1).Select(r => r[1] + ":" + r[2])));
                Assert.All(rows.Skip(1), r => Assert.Equal("users.nosuch_table", (string)r[0]));
            }
            Assert.Equal(JTokenType.Null, Web.Json(Check()).Type);
        }

        [Fact]
        public void OptionsAdminShowsInTheNextLoginAndOptionsInstWriteUserLabel()
        {
            Web.NeedLogin("saveoptionsadmin", "saveoptionsinst");
            byte govt = Convert.ToByte(Scalar("SELECT govt FROM setup WHERE id=1"));
            try
            {
                // XOR with 5 flips bits 0 and 2, so the saved value always differs from the
                // current one, e.g. govt 1 becomes 4. The finally block writes the original back.
                Web.PostJson("saveoptionsadmin", new { UserId = 1, Govt = govt ^ 5 });
                Assert.Equal(govt ^ 5, (int)Web.Login("ADMIN", "admin123")["Item12"]);
            }
            finally
            {
                Web.PostJson("saveoptionsadmin", new { UserId = 1, Govt = govt });
            }
            int id = rnd.Next(30000, 65536);
            // Deleting before inserting gives a fresh row even if a failed earlier run left one
            // with this id.
            Exec("DELETE FROM UserLabel WHERE Id=@0; INSERT INTO UserLabel (Id) VALUES (@0)", id);
            Web.PostJson("saveoptionsinst", new { UserId = id, Period = 2405, GrSys = 3 });
            Assert.Equal("2405:3", Scalar("SELECT CONCAT(Last_Period, ':', GrSys) FROM UserLabel WHERE Id=@0", id));
            Exec("DELETE FROM UserLabel WHERE Id=@0", id);
        }

        [Fact]
        public void ItemNamesAndStationsListTheRows()
        {
            // s2 is 100 above s1 (1 to 119), so the two station ids never clash.
            int code = rnd.Next(40000, 65000), s1 = rnd.Next(1, 120), s2 = s1 + 100;
            // The code appears twice because Clean expects two item codes at positions 0 and 1.
            object[] ids = { code, code, s1, s2 };
            Clean(ids);
            try
            {
                Exec("INSERT INTO Items (Code, Name) VALUES (@0, CONCAT('Item ', @0)); INSERT INTO Stations (Id, Code, Branch) VALUES (@2, 'S1', 11), (@3, 'S2', 22)", ids);
                Assert.Equal("Item " + code, (string)Web.PostJson("itemnames", null)[code.ToString()]);
                JToken stations = Web.PostJson("stations", null);
                // Indexing with an int means stations is a JSON array whose position equals the
                // station Id.
                Assert.Equal("{\"Code\":\"S1\",\"Branch\":11}|{\"Code\":\"S2\",\"Branch\":22}", Flat(stations[s1]) + "|" + Flat(stations[s2]));
            }
            finally
            {
                Clean(ids);
            }
        }

        [Fact]
        public void ItemRatesGiveTheRateInEffectAtStartAndThoseOfThePeriod()
        {
            int item = rnd.Next(40000, 65000), s1 = rnd.Next(1, 120), branch = rnd.Next(100, 250);
            object[] ids = { item, item, s1, s1 + 100, branch };
            Clean(ids);
            try
            {
                // The second station belongs to branch + 1, so its rate of 90 must not show up for
                // the requested branch.
                Exec("INSERT INTO Stations (Id, Branch) VALUES (@2, @4), (@3, @4 + 1);" +
                    " INSERT INTO Rates (Station, Effective, Item, Cost, Rate) VALUES (@2, 20240101, @0, 1, 10), (@2, 20240115, @0, 2, 20)," +
                    " (@2, 20240210, @0, 3, 30), (@2, 20240301, @0, 4, 40), (@3, 20240101, @0, 9, 90)", ids);
                var request = new { Branch = branch, Start = 20240201, End = 20240229 };
                JToken rates = Web.PostJson("itemrates", request);
                // The single property is named item * 1000 + branch, e.g. item 40000 and branch
                // 100 give "40000100".
                Assert.Equal((item * 1000 + branch).ToString(), ((JProperty)rates.Single()).Name);
                // 20240115 is the rate in effect at Start, superseding 20240101. 20240210 falls
                // inside the period. 20240301 lies after End, so it is left out.
                Assert.Equal("20240115:2:20,20240210:3:30", string.Join(",", rates.Single().Single().Select(r => $"{r["Effective"]}:{(decimal)r["Cost"]}:{(decimal)r["Rate"]}")));
                // The same request sent with false as the third argument must get 401.
                Assert.Equal(HttpStatusCode.Unauthorized, Web.Post("itemrates", request, false).StatusCode);
            }
            finally
            {
                Clean(ids);
            }
        }

        [Fact]
        public void StockReportGivesBalancesPeriodTotalsAndTheTotalsLine()
        {
            int x = rnd.Next(40000, 65000), s1 = rnd.Next(1, 120), office = rnd.Next(100, 250);
            object[] ids = { x, x + 1, s1, s1 + 100, office };
            Clean(ids);
            try
            {
                // Item @1's name uses CONCAT('B ', @0), so it reads "B " plus x. Rows dated
                // 20240301 or at station @3 (office + 1) fall outside the request.
                Exec("INSERT INTO Items (Code, Number, Name) VALUES (@0, 'N0', CONCAT('A ', @0)), (@1, 'N1', CONCAT('B ', @0));" +
                    " INSERT INTO Stations (Id, Office) VALUES (@2, @4), (@3, @4 + 1);" +
                    " INSERT INTO Movements (Code, Station, Move, Balance, Quantity, Kind) VALUES (@0, @2, 20240115, 10, 0, 2), (@0, @2, 20240131, 5, 0, 2)," +
                    " (@0, @2, 20240201, 0, 7, 2), (@0, @2, 20240210, 0, 3, 2), (@0, @2, 20240211, 0, -4, 3), (@0, @2, 20240212, 0, 2, 4), (@0, @2, 20240213, 0, 1, 5)," +
                    " (@0, @2, 20240301, 0, 100, 2), (@0, @3, 20240120, 50, 50, 2), (@1, @2, 20240220, 0, 5, 2), (@1, @2, 20240229, 0, 5, 2)", ids);
                JToken report = Web.PostJson("stockreport", new { Office = office, Start = 20240201, End = 20240229, Begin = 0 });
                string[][] expected =
                {
                    new[] { "codigo", "descripcion", "saldoini", "compra", "salida", "dev.prove.", "dev.interna" },
                    new[] { "N0", "A " + x, "15.00", "10.00", "4.00", "2.00", "23.00" },
                    new[] { "N1", "B " + x, "0.00", "10.00", "0.00", "0.00", "10.00" },
                    new[] { "", "", "", "", "", "", "" },
                    new[] { "", "TOTALES", "15.00", "20.00", "4.00", "2.00", "33.00" },
                };
                Assert.Equal(JsonConvert.SerializeObject(expected), Flat(report));
            }
            finally
            {
                Clean(ids);
            }
        }

        [Fact]
        public void RetrieveStockOutFlagsTheRowsOfSalesOrdersAndTheirPushedRows()
        {
            // request is drawn below int.MaxValue - 1, so request + 1 used below stays within int.
            int stockIn = rnd.Next(1 << 30, int.MaxValue), request = rnd.Next(1 << 30, int.MaxValue - 1);
            object[] v = { stockIn, stockIn - 1, request };
            string Insert(string sql) => Scalar("INSERT INTO transaction " + sql + "; SELECT LAST_INSERT_ID()", v);
            // Insert returns the new row's id, which is pasted into later rows as their push
            // value. The second stock-out row starts with retrieve 1.
            string pushed = Insert("(stock) VALUES (@1)"), pushed2 = Insert("(stock, retrieve) VALUES (@1, 1)");
            Insert("(stock, sale_request, push) VALUES (@0, @2, " + pushed + ")");
            Insert("(stock, sale_request, push) VALUES (@0, @2 + 1, " + pushed2 + ")");
            Exec("INSERT INTO sale_po (request) VALUES (@2)", v);
            Web.PostJson("retrievestockout", new { StockIn = stockIn, StockOut = stockIn - 1 });
            // In id order: the first stock-out row becomes 1, because the row pushing it has a
            // request listed in sale_po. The second drops from 1 to 0, because request + 1 is not
            // listed. Then come the two stock-in rows.
            Assert.Equal("1,0,1,0", Scalar("SELECT GROUP_CONCAT(retrieve ORDER BY id) FROM transaction WHERE stock IN (@0, @1)", v));
            Exec("DELETE FROM transaction WHERE stock IN (@0, @1); DELETE FROM sale_po WHERE request=@2", v);
        }

        [Fact]
        public void StmtAcctGivesHeadingsAndTheRunningBalance()
        {
            int acct = rnd.Next(1 << 30, int.MaxValue);
            // Vouchers are inserted out of date order, so the expected output checks sorting by
            // period and then date.
            Exec("INSERT INTO vouchers (acct, period, description, total, date, voch_type, voch_no) VALUES (@0, 2, 'y', 50.5, 20240202, 3, 14)," +
                " (@0, 1, 'Jan', 100, 20240105, 1, 11), (@0, 1, 'x', -30, 20240106, 2, 12), (@0, 2, 'Feb', 0, 20240201, 1, 13)", acct);
            // Each period opens with a heading row holding the description of its earliest
            // voucher. Debits come from positive totals and credits from negative ones, e.g. -30
            // shows as 30.00. The balance runs 100, 70, 70, 120.50, and a zero total leaves both
            // amount columns empty.
            string[][] expected =
            {
                new[] { null, "Jan", null, null, null, null },
                new[] { "2024-01-05", "1", "11", "100.00", "", "100.00" },
                new[] { "2024-01-06", "2", "12", "", "30.00", "70.00" },
                new[] { null, "Feb", null, null, null, null },
                new[] { "2024-02-01", "1", "13", "", "", "70.00" },
                new[] { "2024-02-02", "3", "14", "50.50", "", "120.50" },
            };
            Assert.Equal(JsonConvert.SerializeObject(expected), Flat(Web.PostJson("stmtacct", new { Sub = acct, Period = 0 })));
            // An account with no vouchers gives an empty array, not null.
            Assert.Equal("[]", Flat(Web.PostJson("stmtacct", new { Sub = acct + 1, Period = 0 })));
            Exec("DELETE FROM vouchers WHERE acct=@0", acct);
        }
    }
}
