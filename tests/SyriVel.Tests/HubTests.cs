/*
 * Exercises the command hub end to end over HTTP: each test seeds rows tagged with the instance's
 * tick count, connects, sends commands encoded by TSecurity.EncryptXOR through the ExecCmd hub
 * method, polls for the single reply each command queues, then checks the reply and the database
 * and deletes its rows in finally. Hub posts every action with the current connection id, Send
 * asserts a 200 status, and Cmd pairs one Send with one poll.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using TLibs;
using Xunit;

namespace SyriVel.Tests
{
    public class HubTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own tick count to tag
        /// codes, names and users.
        /// </summary>
        readonly long t = DateTime.Now.Ticks;
        /// <summary>
        /// Null until Connect stores the id returned by connect; the connect action reads no
        /// connection id, so the empty value sent with it is ignored.
        /// </summary>
        string id;

        HttpResponseMessage Hub(string action, string body = "") =>
            Web.Send(HttpMethod.Post, "signalr/" + action + "?connectionId=" + id, new StringContent(body, Encoding.UTF8, "application/json"), false);

        JArray Poll() => JArray.Parse(Web.Text(Hub("poll")));

        /// <summary>
        /// A 200 status means ExecCmd has returned, so any reply it queued is already waiting for
        /// the next poll.
        /// </summary>
        void Send(string text) =>
            Assert.Equal(HttpStatusCode.OK, Hub("send", new JObject { ["Method"] = "ExecCmd", ["Args"] = new JArray(TSecurity.EncryptXOR(text, 64)) }.ToString()).StatusCode);

        string Cmd(string text)
        {
            Send(text);
            // Assert.Single fails if the command queued no reply or more than one; the reply text
            // is the second argument of the queued call, as in [1,"text"].
            return (string)Assert.Single(Poll())["Args"][1];
        }

        static string X(string s) => TSecurity.DecryptXOR(s, 64);

        static string B(string s) => Base64Encoder.FromBase64(s);

        /// <summary>
        /// Builds the expected JSON for one record by hand, so field order and the unquoted numeric
        /// id must match the server's output exactly.
        /// </summary>
        static string Rec(object id, string code, string name, string unit) => $"{{\"Id\":{id},\"Code\":\"{code}\",\"Name\":\"{name}\",\"Unit\":\"{unit}\"}}";

        static object Ins(string sql, params (string, object)[] pars) => Web.Scalar(sql + "; select last_insert_id()", pars);

        void Connect()
        {
            id = (string)JObject.Parse(Web.Text(Hub("connect")))["ConnectionId"];
            // The greeting holds at least three calls: the first names the database in plain text
            // and the third, once decoded, reports the tab connection value stored in tblGlobal.
            JArray hello = Poll();
            Assert.Equal("database: users", (string)hello[0]["Args"][1]);
            Assert.Equal("tab;connected;" + Web.Scalar("select Tabconnected from tblGlobal limit 1"), X((string)hello[2]["Args"][1]));
        }

        [Fact]
        public void ItemsSearchAndDisconnect()
        {
            // t % 250 lies in 0..249, so b lies in 3..252; a tick count of 1000 would give b = 3.
            int b = (int)(t % 250) + 3;
            string ca = "HA" + t, cb = "HB" + t, na = "Apple " + t, nb = "Pear " + t;
            const string item = "insert into ttlItem (ttlItemCode, ttlItemName, ttlItemUnit, ttlItemCat, ttlItemGroup, ttlItemFav, ttlItemSub, ttlItemNo) values (@c, @n, @u, @b, @g, @f, @b, @no)";
            // Item x is a favourite of category b in group 1, while y has favourite 0 and group 2,
            // so each lookup below should return exactly one of them.
            object x = Ins(item, ("@c", ca), ("@n", na), ("@u", "KG"), ("@b", b), ("@g", 1), ("@f", b), ("@no", 7));
            object y = Ins(item, ("@c", cb), ("@n", nb), ("@u", "PC"), ("@b", b), ("@g", 2), ("@f", 0), ("@no", 8));
            object cat = Ins("insert into ttlCat (ttlCatCode, ttlCatName, ttlCatSys) values (@c, 'Fruit', @b)", ("@c", "HC" + t), ("@b", b));
            try
            {
                Connect();
                Assert.Equal($"[{Rec(x, ca, na, "KG")}]", B(Cmd("favorites," + b)));
                Assert.Equal($"[{Rec(cat, "HC" + t, "Fruit", "")}]", B(Cmd("item-categories," + b)));
                Assert.Equal($"[{Rec(y, cb, nb, "PC")}]", B(Cmd($"group,{b},2")));
                // Both items share sub-unit b, so the decoded reply lists their numbers 7 and 8,
                // their codes, and their names in Base64, each section opened by its own marker.
                Assert.Equal($"{{,\"7,\"8[,\"{ca},\"{cb}[,\"{Base64Encoder.ToBase64(na)},\"{Base64Encoder.ToBase64(nb)}", X(Cmd("sub-unit-items," + b)));
                Assert.Equal($"item,{x},{ca},{na}", X(Cmd("item,ttlItemCode," + ca)));
                // The column name is accepted in any letter case.
                Assert.Equal($"item-code,{y},{cb},{nb}", X(Cmd("item-code,TTLITEMNAME," + nb)));
                // An unknown code gives id 0 with an empty code and name.
                Assert.Equal("item,0,,", X(Cmd("item,ttlItemCode,none" + t)));
                // A column text holding an expression gets the un-encoded reply barc1 instead of
                // an item line.
                Assert.Equal("barc1", Cmd("item,ttlItemId=1 or 1,x"));
                string sql = "select ttlItemId, ttlItemCode, ttlItemName, ttlItemUnit, '{0}' from ttlItem where instr(@p1, concat(';', ttlItemCode, ';')) order by ttlItemId";
                // The codes go in space-separated while the query looks for ';code;', yet both
                // items are found, and the '{0}' column comes back as the 2 passed after the SQL.
                Assert.Equal($"[{{\"Id\":{x},\"Code\":\"{ca}\",\"Name\":\"{na}\",\"Extra\":[\"KG\",\"2\"]}},{{\"Id\":{y},\"Code\":\"{cb}\",\"Name\":\"{nb}\",\"Extra\":[\"PC\",\"2\"]}}]",
                    B(Cmd($"search-like,{Base64Encoder.ToBase64(sql)},2,{Base64Encoder.ToBase64(ca + " " + cb)}")));
                Assert.Equal(HttpStatusCode.OK, Hub("abort").StatusCode);
                // Abort removed the connection, so a further poll finds no connection and gets
                // 404.
                Assert.Equal(HttpStatusCode.NotFound, Hub("poll").StatusCode);
            }
            finally
            {
                Web.Exec("delete from ttlItem where ttlItemId in (@x, @y); delete from ttlCat where ttlCatId = @c", ("@x", x), ("@y", y), ("@c", cat));
            }
        }

        [Fact]
        public void BillUsersAndLog()
        {
            // cus lies in 0..59999 and serves both as the bill's customer id and as a user id.
            int cus = (int)(t % 60000);
            object x = Ins("insert into ttlItem (ttlItemCode) values (@c)", ("@c", "HP" + t));
            object y = Ins("insert into ttlItem (ttlItemCode) values (@c)", ("@c", "HN" + t));
            // Only x gets prices; y is left without any, so item-list refuses it below.
            Web.Exec("insert into ttlPrice values (@x, 0, 12.50, 10), (@x, 99991231, 1, 0)", ("@x", x));
            Web.Exec("insert into tblUser (UserName, Active) values (@u, 0)", ("@u", "U" + t));
            Web.Exec("insert into user (UserId) values (@c)", ("@c", cus));
            try
            {
                Connect();
                // Bill 0 asks for a new bill; the decoded fields are command, bill id, ShNo, line
                // id, item, quantity, price and discount, checked here and against the bill and
                // billitem rows.
                string[] r = X(Cmd($"item-list,1,{cus},0,{x},2,5,0,0")).Split(',');
                Assert.Equal(new[] { "item-list", x + "", "2", "12.50", "10" }, new[] { r[0], r[4], r[5], r[6], r[7] });
                string bill = r[1], line = r[3];
                Assert.Equal($"{r[2]}/{cus}/{TConvert.ToDateInt(DateTime.Now)}", Web.Scalar("select concat(ShNo, '/', CusId, '/', ShDate) from bill where Id = @b", ("@b", bill)));
                // The 5 sent after the quantity lands in Vat.
                Assert.Equal($"{bill}/{x}/2/12.50/10/5", Web.Scalar("select concat(BillId, '/', ItemId, '/', Qty, '/', Price, '/', Dis, '/', Vat) from billitem where Id = @l", ("@l", line)));
                // With the bill now given, an amount of 22.49 is refused and 22.50 accepted.
                Assert.Equal("bazlow-amount", Cmd($"item-list,1,{cus},{bill},{x},2,5,1,22.49"));
                Assert.StartsWith($"item-list,{bill},0,", X(Cmd($"item-list,1,{cus},{bill},{x},2,5,1,22.50")));
                Assert.Equal("bazno-price", Cmd($"item-list,1,{cus},0,{y},1,0,0,0"));
                Assert.Equal($"item-qty,{line},7", X(Cmd($"item-qty,{line},7")));
                // Qty reads back as a short, so the column is a small integer type.
                Assert.Equal((short)7, Web.Scalar("select Qty from billitem where Id = @l", ("@l", line)));
                Assert.Equal($"del-{bill};", X(Cmd("delete-bill," + bill)));
                Assert.Equal(0L, Web.Scalar("select (select count(*) from bill where Id = @b) + (select count(*) from billitem where BillId = @b)", ("@b", bill)));
                Assert.Equal("msginactive,U" + t, Cmd("check-user,0,0,U" + t));
                Assert.Equal("msgunknown,V" + t, Cmd("check-user,0,0,V" + t));
                // The text after the reply's first six characters is a number that must exceed the
                // tick count taken when the test began.
                Assert.True(long.Parse(Cmd("pulse").Substring(6)) > t);
                string pass = X(Cmd($"new-pass,,{cus}"));
                Assert.Matches("^new-pass,[0-9]{8}$", pass);
                // Substring(9) drops the 'new-pass,' prefix; the stored LoginPass must equal
                // TableTests.Sha of the eight digits.
                Assert.Equal(TableTests.Sha(pass.Substring(9)), Web.Scalar("select LoginPass from user where UserId = @c", ("@c", cus)));
                // This command queues no reply; otherwise the next Cmd's single-reply check would
                // fail.
                Send("log,Client,L" + t);
                Assert.Equal("barkind", Cmd("log,Bad Kind,x"));
                // The log row appears later, so this waits up to 50 × 100 ms = 5 s for it.
                for (int i = 0; i < 50 && Web.Scalar("select Id from tblLog where Data = @d", ("@d", "L" + t)) == null; i++) Thread.Sleep(100);
                Assert.NotNull(Web.Scalar("select Id from tblLog where Data = @d", ("@d", "L" + t)));
            }
            finally
            {
                Web.Exec("delete from ttlItem where ttlItemId in (@x, @y); delete from ttlPrice where ttlItemId = @x; delete from tblUser where UserName = @u; delete from tblLog where Data = @d; delete from user where UserId = @c",
                    ("@x", x), ("@y", y), ("@u", "U" + t), ("@d", "L" + t), ("@c", cus));
            }
        }
    }
}
