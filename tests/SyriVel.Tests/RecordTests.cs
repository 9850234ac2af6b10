/*
 * Tests the record routes of the web API against live tables: each test posts JSON to a route and
 * checks the reply, the rows left behind and, where ActForm is 7 and UserId 1, the matching entry
 * in general.useract. Values come from Tag, a random 13-character code, or from a fresh station
 * number, so they differ from rows already present. P builds a request parameter, J and S post and
 * return the reply as a token or as compact JSON text, and Bad expects a 400 reply and returns its
 * text.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyriVel.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// 'R' plus 12 upper-case hex digits of a new GUID, 13 characters in all.
        /// </summary>
        static string Tag() => "R" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
        /// <summary>
        /// Passes the arguments on to Web.Par as name, type, value; type defaults to 0.
        /// </summary>
        static object P(string name, object value, int type = 0) => Web.Par(name, type, value);
        static long N(string sql, params (string, object)[] pars) => Convert.ToInt64(Web.Scalar(sql, pars));
        static long Ins(string sql, params (string, object)[] pars) => N(sql + ";SELECT LAST_INSERT_ID()", pars);
        static JToken J(string path, object body) => Web.PostJson(path, body);
        /// <summary>
        /// Compact text, so assertions can compare exact JSON shapes such as [["a","b"]] or null.
        /// </summary>
        static string S(string path, object body) => J(path, body).ToString(Newtonsoft.Json.Formatting.None);
        /// <summary>
        /// Counts log rows for user 1 and form 7 by type, sub id and info; the tests expect type 0
        /// after newrecord, 1 after updaterecord, 3 after deleterecord and 4 after nonquery.
        /// </summary>
        static long Acts(string info, int type, long sub = 0) =>
            N("SELECT COUNT(*) FROM general.useract WHERE userid=1 AND form=7 AND type=@t AND sub=@s AND info=@i", ("@t", type), ("@s", sub), ("@i", info));

        static string Bad(string path, object body)
        {
            var r = Web.Post(path, body);
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            return Web.Text(r);
        }

        /// <summary>
        /// Joins the given fields of one row with '|' through CONCAT_WS, which skips NULL fields.
        /// </summary>
        static string Row(string table, string fields, long id) =>
            Convert.ToString(Web.Scalar($"SELECT CONCAT_WS('|',{fields}) FROM {table} WHERE id=@id", ("@id", id)));

        [Fact]
        public void NewRecordChecksUniqueFieldsAndLogs()
        {
            string code = Tag(), name = Tag();
            object Rec(string c, string n, short uniq, byte form = 7) => new { TableName = "ltbl13", Pars = new[] { P("code", c), P("name", n), P("unit", "kg") },
                UniqIndex = uniq, ExecPar = -1, UserId = 1, ActForm = form, ActInfo = " " + n };
            long id = (long)J("newrecord", Rec(code, name, 0));
            Assert.Equal($"{code}|{name}|kg", Row("ltbl13", "code,name,unit", id));
            // The log info is 'add:' and the new id followed by ActInfo, so id 42 and name RABC
            // give 'add:42 RABC'.
            Assert.Equal(1, Acts($"add:{id} {name}", 0));
            // UniqIndex 0 refuses a repeated code with a 400 whose text starts with I:, and
            // UniqIndex 10 refuses a repeated name even with a fresh code.
            Assert.Equal($"I:Already exists Code: \"{code}\"", Bad("newrecord", Rec(code, Tag(), 0)));
            Assert.Equal($"I:Already exists Name: \"{name}\"", Bad("newrecord", Rec(Tag(), name, 10)));
            // Neither refused request inserted a row.
            Assert.Equal(1, N("SELECT COUNT(*) FROM ltbl13 WHERE code=@c OR name=@n", ("@c", code), ("@n", name)));
            string other = Tag();
            // ActForm 0 stores the row, here with an empty code, but writes no log entry for it.
            long id2 = (long)J("newrecord", Rec("", other, 0, 0));
            Assert.Equal($"|{other}|kg", Row("ltbl13", "code,name,unit", id2));
            Assert.Equal(0, N("SELECT COUNT(*) FROM general.useract WHERE info LIKE @i", ("@i", "%" + other)));
        }

        [Fact]
        public void UpdateRoutesSaveTheRow()
        {
            string a = Tag(), b = Tag(), info = Tag();
            long idA = Ins("INSERT INTO ltbl13 SET code=@c", ("@c", a)), idB = Ins("INSERT INTO ltbl13 SET code=@c", ("@c", b));
            // ActInfo is sent with a leading '*', yet the logged info is info without it, with the
            // row id as sub.
            object Upd(string c) => new { TableName = "ltbl13", Id = idA, Pars = new[] { P("code", c), P("name", info) }, UniqIndex = 0, ExecPar = -1,
                TableIndex = -1, UserId = 1, ActForm = 7, ActInfo = "*" + info };
            // Saving the row's own code passes the uniqueness check and returns 1.
            Assert.Equal(1, (int)J("updaterecord", Upd(a)));
            Assert.Equal($"{a}|{info}", Row("ltbl13", "code,name", idA));
            Assert.Equal(1, Acts(info, 1, idA));
            // Taking b's code is refused and leaves the row unchanged.
            Assert.Equal($"I:Already exists Code: \"{b}\"", Bad("updaterecord", Upd(b)));
            Assert.Equal(a, Row("ltbl13", "code", idA));
            // updatefield returns JSON null and sets one column; updatefields sets several columns
            // on another row.
            Assert.Equal(JTokenType.Null, J("updatefield", new { TableName = "ltbl13", Id = idA, Par = P("unit", "box"), TableIndex = -1 }).Type);
            J("updatefields", new { TableName = "ltbl13", Id = idB, Pars = new[] { P("name", "n" + b), P("unit", "pc") }, TableIndex = -1 });
            Assert.Equal($"{a}|{info}|box", Row("ltbl13", "code,name,unit", idA));
            Assert.Equal($"{b}|n{b}|pc", Row("ltbl13", "code,name,unit", idB));
        }

        [Fact]
        public void DeleteRecordRefusedWhileUsedThenRunsHook()
        {
            string tag = Tag();
            // lt is used by a ltbl91 row through its ltbl10 column, parent by a child account's
            // parentid, and setupstock holds a row for pcode that is gone once a delete succeeds.
            long lt = Ins("INSERT INTO ltbl10 SET code=@c", ("@c", tag));
            long user = Ins("INSERT INTO ltbl91 SET code=@c, passwordh='x', ltbl10=@l", ("@c", tag), ("@l", lt));
            long parent = Ins("INSERT INTO accounts SET code=@c", ("@c", tag));
            Ins("INSERT INTO accounts SET code=@c, parentid=@p", ("@c", tag + "1"), ("@p", parent));
            long pcode = Ins("INSERT INTO product SET Code=@c", ("@c", tag));
            Web.Exec("INSERT INTO setupstock SET varname=@c, pcode=@p, value=1", ("@c", tag), ("@p", pcode));
            // TranTables lists where use of the id is checked, either a table such as ltbl91 whose
            // column named after the deleted table holds it, or table.column; ExecAfter 1 with a
            // type-2 setupstock parameter carrying pcode is what runs after the delete.
            object Del(string table, string tran, long id) => new { TableName = table, TranTables = tran, Id = id, TableIndex = -1, ExecAfter = 1,
                ExecPars = new[] { P("setupstock", pcode, 2) }, UserId = 1, ActForm = 7, ActInfo = " " + tag };
            // A refused delete still answers 200, with text naming the table that uses the id, and
            // the hook does not run.
            Assert.Equal("中 Exists in table [ltbl91].", (string)J("deleterecord", Del("ltbl10", "ltbl91", lt)));
            Assert.Equal("中 Exists in table [accounts].", (string)J("deleterecord", Del("accounts", "accounts.parentid", parent)));
            Assert.Equal(2, N("SELECT (SELECT COUNT(*) FROM ltbl10 WHERE id=@l)+(SELECT COUNT(*) FROM accounts WHERE id=@p)", ("@l", lt), ("@p", parent)));
            Assert.Equal(1, N("SELECT COUNT(*) FROM setupstock WHERE pcode=@p", ("@p", pcode)));
            Web.Exec("DELETE FROM ltbl91 WHERE id=@u", ("@u", user));
            // Once the user row is gone the delete returns 1, removes the row, clears setupstock
            // for pcode and logs type 3 with 'delete:' and the id before ActInfo.
            Assert.Equal(1, (int)J("deleterecord", Del("ltbl10", "ltbl91", lt)));
            Assert.Equal(0, N("SELECT COUNT(*) FROM ltbl10 WHERE id=@l", ("@l", lt)));
            Assert.Equal(0, N("SELECT COUNT(*) FROM setupstock WHERE pcode=@p", ("@p", pcode)));
            Assert.Equal(1, Acts($"delete:{lt} {tag}", 3));
        }

        [Fact]
        public void ExecAfterRebuildsStockMovement()
        {
            foreach (int type in new[] { 0, 5 })
            {
                long tran = Ins("INSERT INTO prtran SET amount=0");
                // Seeds two detail lines of this type with quantities 3 and 4, one of type 9 with
                // 100, a prstk row and an old prmovf row.
                Web.Exec("INSERT INTO prtrandet (trantype,tranid,kqty) VALUES (@t,@i,3),(@t,@i,4),(9,@i,100);INSERT INTO prstk VALUES (@t,@i);" +
                    "INSERT INTO prmovf (trantype,tranid,store,kdat,qty) VALUES (@t,@i,1,1,1)", ("@t", type), ("@i", tran));
                // The prtran parameter packs tran, type, store 3, date 20240105 and a location;
                // amount is sent as text with type 3.
                object Upd(int location) => new { TableName = "prtran", Field = "pcode", Id = tran, UniqIndex = -1, ExecPar = 1, ExecAfter = 2, TableIndex = -1, ActInfo = "",
                    Pars = new[] { P("amount", "12.50", 3), P("prtran", $"{tran},{type},3,20240105,{location}") } };
                Assert.Equal(1, (int)J("updaterecord", Upd(0)));
                (string, object)[] key = { ("@t", type), ("@i", tran) };
                Assert.Equal(0, N("SELECT COUNT(*) FROM prstk WHERE trantype=@t AND tranid=@i", key));
                // With location 0 the prstk row is removed and prmovf is rebuilt as one row: store
                // 3, date 20240105, quantity 3 + 4 = 7 with the type-9 line left out, and amount
                // 12.50.
                Assert.Equal("3|20240105|7|12.50", Convert.ToString(Web.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|',store,kdat,qty,amount)) FROM prmovf WHERE trantype=@t AND tranid=@i", key)));
                J("updaterecord", Upd(1));
                // With location 1 the movement rows are removed and none are written.
                Assert.Equal(0, N("SELECT COUNT(*) FROM prmovf WHERE trantype=@t AND tranid=@i", key));
            }
        }

        /// <summary>
        /// One above the highest station in trannos, so the test's numbers cannot meet rows already
        /// there.
        /// </summary>
        static long Station() => N("SELECT COALESCE(MAX(station),0)+1 FROM trannos");

        [Fact]
        public void NewTranIdRefusesTakenNumber()
        {
            long st = Station();
            object Req(long station) => new { TranTable = "trannos", TranType = 4, TranField = "TranNo", TranNo = 77, StationField = "station", StationId = station, User = 9 };
            long id = (long)J("newtranid", Req(st));
            Assert.Equal($"77|{st}|9", Row("trannos", "TranNo,station,USRID", id));
            // The same number at the same station and type is refused with 400; at the next
            // station it is accepted.
            Assert.Equal("I:丢 Exists 77.", Bad("newtranid", Req(st)));
            Assert.Equal($"77|{st + 1}|9", Row("trannos", "TranNo,station,USRID", (long)J("newtranid", Req(st + 1))));
        }

        [Fact]
        public void NewTranNoGivesNextNumberPerStationAndUser()
        {
            long st = Station();
            int Next(int user) => (int)J("newtranno", new { TranTable = "trannos", TranType = 3, TranField = "TranNo", StationField = "station", StationId = st, User = user });
            // A repeated call by user 1 gets 1 again without a new row; after user 2 takes 2, user
            // 1 gets 3, so three rows are stored.
            Assert.Equal(new[] { 1, 1, 2, 3 }, new[] { Next(1), Next(1), Next(2), Next(1) });
            Assert.Equal("1,1|2,2|3,1", Convert.ToString(Web.Scalar("SELECT GROUP_CONCAT(CONCAT(TranNo,',',USRID) ORDER BY TranNo SEPARATOR '|') FROM trannos WHERE station=@s AND tType=3", ("@s", st))));
        }

        [Fact]
        public void TranExistNamesTheFirstTableThatUsesTheId()
        {
            // An id in 3,000,000,000..3,999,999,999 lies above the int range, so the route must
            // carry 64-bit ids.
            long x = 3000000000 + new Random().Next(1000000000);
            Web.Exec("INSERT INTO transaction SET push=@x;INSERT INTO sale_po SET request=@x+1", ("@x", x));
            // A bare table name is checked through Field, push here, and table.column through its
            // own column; the reply is the first table using the id, or empty text.
            string Exist(long id) => J("tranexist", new { Field = "push", TranTables = "transaction,sale_po.request", Id = id }).ToString();
            Assert.Equal(new[] { "transaction", "sale_po", "" }, new[] { Exist(x), Exist(x + 1), Exist(x + 2) });
            Web.NeedLogin("tranexist");
        }

        static object Q(string sql, string n) => new { Sql = Web.Xpr(sql), Pars = new[] { P("n", n) } };

        [Fact]
        public void QueriesReadRows()
        {
            string tag = Tag();
            Web.Exec("INSERT INTO ltbl13 (code,name,unit) VALUES (@c1,@n,'a'),(@c2,@n,'b')", ("@c1", tag + "1"), ("@c2", tag + "2"), ("@n", tag));
            const string sel = "SELECT code,unit FROM ltbl13 WHERE name=@n ORDER BY code";
            // query returns rows as arrays of strings, and queries one such list per statement, so
            // COUNT(*) comes back as [["2"]].
            Assert.Equal($"[[\"{tag}1\",\"a\"],[\"{tag}2\",\"b\"]]", S("query", Q(sel, tag)));
            Assert.Equal($"[[[\"{tag}1\",\"a\"],[\"{tag}2\",\"b\"]],[[\"2\"]]]", S("queries", Q(sel + ";SELECT COUNT(*) FROM ltbl13 WHERE name=@n", tag)));
            // queryrow gives the first row or null, querycol the first column, and queryscalar the
            // first value as text or null when there is no row.
            Assert.Equal($"[\"{tag}1\",\"a\"]", S("queryrow", Q(sel, tag)));
            Assert.Equal("null", S("queryrow", Q(sel, tag + "?")));
            Assert.Equal($"[\"{tag}1\",\"{tag}2\"]", S("querycol", Q(sel, tag)));
            Assert.Equal("\"2\"", S("queryscalar", Q("SELECT COUNT(*) FROM ltbl13 WHERE name=@n", tag)));
            Assert.Equal("null", S("queryscalar", Q(sel, tag + "?")));
            Web.NeedLogin("query", "queries", "queryrow", "querycol", "queryscalar", "queryprogress");
        }

        [Fact]
        public void QueryProgressIsSeenWhileRunning()
        {
            // A random positive id; progress reports "-1" for an id with no running query.
            int pid = new Random().Next(1, int.MaxValue);
            string Progress() => Web.Text(Web.Post("progress", pid));
            Assert.Equal("\"-1\"", Progress());
            var run = Task.Run(() => S("queryprogress", new { Sql = Web.Xpr("SELECT SLEEP(3),@n"), Pars = new[] { P("n", "x") }, ProgressId = pid }));
            string seen = "";
            // Polls every 50 ms for up to 100 tries, about 5 s, while SLEEP(3) runs, until
            // progress reads "0/0".
            for (int i = 0; i < 100 && seen != "\"0/0\""; i++, Thread.Sleep(50)) seen = Progress();
            Assert.Equal("\"0/0\"", seen);
            // SLEEP returns 0, so the single row is ["0","x"]; afterwards the id reports "-1"
            // again.
            Assert.Equal("[[\"0\",\"x\"]]", run.Result);
            Assert.Equal("\"-1\"", Progress());
        }

        [Fact]
        public void NonQueryRunsEachStatement()
        {
            string tag = Tag();
            // Multiple 1 runs both statements with the same @c.
            var ret = J("nonquery", new { Sql = Web.Xpr("INSERT INTO ltbl13 SET code=@c,name='x';INSERT INTO ltbl13 SET code=@c,name='y'"),
                Pars = new[] { P("c", tag) }, Multiple = 1, ExecPar = -1, UserId = 1, ActForm = 7, ActInfo = " " + tag });
            long last = N("SELECT MAX(id) FROM ltbl13 WHERE code=@c", ("@c", tag));
            // The reply holds the last inserted id followed by 1.
            Assert.Equal($"[{last},1]", ret.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("x,y", Convert.ToString(Web.Scalar("SELECT GROUP_CONCAT(name ORDER BY id) FROM ltbl13 WHERE code=@c", ("@c", tag))));
            // The log info is a space, the last id and then ActInfo, for example ' 42 RABC'.
            Assert.Equal(1, Acts($" {last} {tag}", 4));
        }

        [Fact]
        public void FieldLookupsReadTheRows()
        {
            string tag = Tag();
            long a = Ins("INSERT INTO accounts SET code=@c,name=@c", ("@c", tag));
            long c1 = Ins("INSERT INTO accounts SET code=@c,parentid=@p", ("@c", tag + "1"), ("@p", a));
            Ins("INSERT INTO accounts SET code=@c,parentid=@p", ("@c", tag + "2"), ("@p", a));
            // idfromfld gives the id of the matching row, or 0 when none matches.
            Assert.Equal($"{a},0", (long)J("idfromfld", new { TableName = "accounts", Field = "code", Value = tag }) + "," + J("idfromfld", new { TableName = "accounts", Field = "code", Value = "?" }));
            Assert.Equal(tag, (string)J("fldfromid", new { TableName = "accounts", Field = "name", Id = a }));
            // Id 0 gives empty text from fldfromid and null from fldsfromid, which returns every
            // field as a string, parentid included.
            Assert.Equal("", (string)J("fldfromid", new { TableName = "accounts", Field = "name", Id = 0 }));
            Assert.Equal($"[\"{tag}1\",\"{a}\"]", S("fldsfromid", new { TableName = "accounts", Fields = "code,parentid", Id = c1 }));
            Assert.Equal("null", S("fldsfromid", new { TableName = "accounts", Fields = "code", Id = 0 }));
            // checkexist answers 1 or 0 for any condition, and countsubaccts counts the rows with
            // that parent, 2 here.
            Assert.Equal("1,0", S("checkexist", new { Table = "accounts", Cond = "parentid=" + a }) + "," + S("checkexist", new { Table = "accounts", Cond = "id=0" }));
            Assert.Equal("2,0", S("countsubaccts", new { TableName = "accounts", Parent = a }) + "," + S("countsubaccts", new { TableName = "accounts", Parent = 0 }));
            Web.NeedLogin("idfromfld", "fldfromid", "fldsfromid", "checkexist", "countsubaccts");
        }

        [Fact]
        public void IdNameFindsOrAddsTheName()
        {
            // Ten upper-case letters: the GUID's letters, padded from QWERTYUIOP when it has fewer
            // than ten.
            string letters = new string(Guid.NewGuid().ToString("N").Where(char.IsLetter).Concat("QWERTYUIOP").Take(10).Select(char.ToUpper).ToArray());
            // Each letter gets an x and the words are joined by spaces, so the name's initials
            // spell letters, which the next row already holds as its code.
            string name = string.Join(" ", letters.Select(c => c + "x"));
            Web.Exec("INSERT INTO ltbl13 SET code=@c", ("@c", letters));
            long IdName(string n, bool auto, bool casing) => (long)J("idname", new { TableName = "ltbl13", Name = n, AutoCode = auto, Casing = casing });
            // With AutoCode the new row's code comes out as letters followed by 1.
            long id = IdName(name, true, false);
            Assert.Equal($"{letters}1|{name}", Row("ltbl13", "code,name", id));
            Assert.Equal(id, IdName(name, false, false));
            // Without Casing a lower-case name finds the same row; with Casing it adds a new row
            // with an empty code.
            Assert.Equal(id, IdName(name.ToLower(), false, false));
            long id2 = IdName(name.ToLower(), false, true);
            Assert.NotEqual(id, id2);
            Assert.Equal($"|{name.ToLower()}", Row("ltbl13", "code,name", id2));
        }

        [Fact]
        public void NewCodeGivesNextPaddedNumber()
        {
            string pre = "N" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            string New(string cond) => (string)J("newcode", new { TableName = "ltbl13", Prefix = pre, Digits = 3, Cond = cond });
            // With no code under the prefix yet, the first is 001.
            Assert.Equal(pre + "001", New(""));
            Web.Exec("INSERT INTO ltbl13 (code,unit) VALUES (CONCAT(@p,'007'),'a'),(CONCAT(@p,'0099'),'a'),(CONCAT(@p,'008'),'b')", ("@p", pre));
            // 0099 has four digits and is not counted, so the highest is 008 and the next 009;
            // limited to unit 'a', only 007 counts and 008 comes next.
            Assert.Equal(pre + "009", New(""));
            Assert.Equal(pre + "008", New("AND unit='a'"));
            Web.NeedLogin("newcode");
        }
    }
}
