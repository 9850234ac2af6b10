/*
 * Integration tests for login, server caches, company header, record search, password routes,
 * backups and Basic authentication. Most go through Web; a few send raw requests with their own
 * headers. xUnit makes a new instance for each test, so every test gets its own prefix p, which it
 * uses for user codes and temporary table names. User seeds a login row with a hashed password
 * that the routes check against. Several tests rely on the order of their calls to show what a
 * cache still holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyriVel.Tests
{
    public class TableTests
    {
        /// <summary>
        /// Used where a test must set or omit the Authorization header itself instead of going
        /// through Web.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// "TT" followed by 12 uppercase hex digits, so the codes built from it sort and match by
        /// the LIKE pattern p%.
        /// </summary>
        readonly string p = "TT" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();

        /// <summary>
        /// Lowercase hex of the SHA-256 of the UTF-8 bytes; it hashes seeded passwords and computes
        /// the hashes tests expect.
        /// </summary>
        internal static string Sha(string s) => string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));

        /// <summary>
        /// Takes the fractional part of id times the constant, scaled by 100000 and truncated, in
        /// decimal so the result is exact. For id 1: 1.908172635... % 1 = 0.908172635..., times
        /// 100000 gives 90817.26..., which truncates to "90817", the value Login expects for the
        /// admin.
        /// </summary>
        static string Pin(uint id) => Math.Truncate(id * 1.90817263544536271809m % 1 * 100000).ToString();

        static uint User(string code, string pw, string name = "N", int officeOnly = 0)
        {
            Web.Exec("INSERT INTO ltbl91 (code,name,firstname,level,passwordh,officeonly) VALUES (@c,@n,'F',1,@p,@o)",
                ("@c", code), ("@n", name), ("@p", Sha(pw)), ("@o", officeOnly));
            // The id is looked up by code, so codes must be unique; the prefix p keeps them apart.
            return Convert.ToUInt32(Web.Scalar("SELECT id FROM ltbl91 WHERE code=@c", ("@c", code)));
        }

        static JToken Get(string path) => Web.Json(Web.Send(HttpMethod.Get, path));

        static void Null(HttpResponseMessage r) => Assert.Equal(JTokenType.Null, Web.Json(r).Type);

        static string Bad(HttpResponseMessage r)
        {
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            // Returns the body text so callers can check the error message, which is empty for
            // some routes.
            return Web.Text(r);
        }

        [Fact]
        public void CompanyHeader()
        {
            JToken nl = Get("companynl"), c = Get("company");
            foreach (JToken j in new[] { nl, c })
            {
                Assert.Equal("Syri Vel Trading", (string)j["name"]);
                Assert.Equal("1 Main Street", (string)j["address"]);
                Assert.Equal("555-0100", (string)j["telNo"]);
                Assert.Equal("users", (string)j["database"]);
            }
            // companynl gives no logo and zero sizes, while company's logoWidth must match
            // setup.iwidth.
            Assert.Equal(new object[] { "", 0, 0 }, new object[] { (string)nl["logo"], (int)nl["logoWidth"], (int)nl["logoHeight"] });
            Assert.Equal(Convert.ToInt32(Web.Scalar("SELECT iwidth FROM setup WHERE id=1")), (int)c["logoWidth"]);
        }

        [Fact]
        public void Login()
        {
            JToken a = Web.Json(Web.Post("login", new { Cc = "ADMIN", Pp = "admin123", UserType = 0, AppSettings = "EnableImportData,DbBackup" }, false));
            Assert.Equal(new object[] { 1, "ADMIN", "Administrator", "90817", "on,http://127.0.0.1:8091", "all" },
                new object[] { (int)a["Item1"], (string)a["Item2"], (string)a["Item3"], (string)a["Item4"], (string)a["Item6"], (string)a["Item9"] });
            // A wrong password and an unknown code both give a null result, not an error status.
            Assert.Equal(JTokenType.Null, Web.Login("ADMIN", "admin12").Type);
            Assert.Equal(JTokenType.Null, Web.Login(p, "admin123").Type);
            uint id = User(p, "pw", "Mine");
            // Logging in with the lowercase code still finds the user, so codes match regardless
            // of case.
            JToken u = Web.Login(p.ToLower(), "pw");
            Assert.Equal(new object[] { id, "Mine", Pin(id) }, new object[] { (uint)u["Item1"], (string)u["Item3"], (string)u["Item4"] });
            // A user with officeonly set to 1 gets null from this login even with the right
            // password.
            User(p + "O", "pw", "N", 1);
            Assert.Equal(JTokenType.Null, Web.Login(p + "O", "pw").Type);
        }

        [Fact]
        public void CacheRefresh()
        {
            uint id = User(p, "pw", "Old");
            Assert.Equal("Old", (string)Web.Login(p, "pw")["Item3"]);
            Web.Exec("UPDATE ltbl91 SET name='New', code=@c WHERE id=@i", ("@c", p + "X"), ("@i", id));
            // The name is still Old after the database update, so login reads a cached row.
            Assert.Equal("Old", (string)Web.Login(p, "pw")["Item3"]);
            Null(Web.Post("cachedeleterow", new { TableIndex = 1, Id = id }));
            // Dropping the row by id makes the old code reach the reloaded row, which now says
            // New.
            Assert.Equal("New", (string)Web.Login(p, "pw")["Item3"]);
            Null(Web.Post("cachedeletecode", new { TableIndex = 1, Code = p }));
            // Only dropping the old code removes the old code's entry; after that, the new code
            // finds the same id.
            Assert.Equal(JTokenType.Null, Web.Login(p, "pw").Type);
            Assert.Equal(id, (uint)Web.Login(p + "X", "pw")["Item1"]);

            string style = (string)Web.Scalar("SELECT companystyle FROM setup WHERE id=1");
            object logo = Web.Scalar("SELECT logomain FROM setup WHERE id=1");
            object file = Web.Scalar("INSERT INTO dbfile11 (filename) VALUES (@f); SELECT LAST_INSERT_ID()", ("@f", p + ".png"));
            try
            {
                // Loads setup into the cache before the update, so the next read must still show
                // the old style.
                Get("companynl");
                Web.Exec("UPDATE setup SET companystyle=@s, logomain=@l WHERE id=1", ("@s", p), ("@l", file));
                Assert.Equal(style, (string)Get("companynl")["nameStyle"]);
                Null(Web.Post("cachedeletesetup", new { }));
                JToken c = Get("company");
                // After cachedeletesetup, both routes show the new style, but only company
                // resolves logomain through dbfile11 to a file name.
                Assert.Equal(new[] { p, p + ".png", p, "" }, new[] { (string)c["nameStyle"], (string)c["logo"], (string)Get("companynl")["nameStyle"], (string)Get("companynl")["logo"] });
            }
            finally
            {
                Web.Exec("UPDATE setup SET companystyle=@s, logomain=@l WHERE id=1", ("@s", style), ("@l", logo));
                Web.Exec("DELETE FROM dbfile11 WHERE id=@i", ("@i", file));
                // Clearing the cache again lets later requests see the restored setup values.
                Web.Post("cachedeletesetup", new { });
            }
        }

        [Fact]
        public void ServerFacts()
        {
            Assert.Equal("1.0.0-" + TWebApi.TWebUtil.CustomVersion, (string)Get("version"));
            // The expected date is the test machine's local date as a yyyyMMdd integer.
            Assert.Equal(int.Parse(DateTime.Now.ToString("yyyyMMdd")), (int)Get("date"));
            Assert.Equal("on", (string)Get("enableimportdata"));
        }

        [Fact]
        public void DbBackupUrl()
        {
            User(p, "pw");
            string path = (string)Web.PostJson("dbbackupurl", new { Database = "users" });
            // The route returns a file path that this process reads and deletes.
            string dump = File.ReadAllText(path);
            File.Delete(path);
            Assert.Contains("CREATE TABLE `ltbl91`", dump);
            Assert.Contains("'" + p + "'", dump);
            string e = Bad(Web.Post("dbbackupurl", new { Database = "no_such_db" }));
            Assert.StartsWith("E:", e);
            // A failing dump gives 400 with text that starts with "E:" and includes the database
            // error.
            Assert.Contains("Unknown database 'no_such_db'", e);
        }

        [Fact]
        public void RecordSearch()
        {
            uint[] ids = "ABC".Select(s => User(p + s, "pw", "n" + p + s)).ToArray();
            // Binds @p to the pattern p%, so conditions using it see only this test's three users.
            var lk = new[] { Web.Par("@p", 0, p + "%") };
            JToken R(string route, object body) => Web.PostJson(route, body);

            // Cond uses @id, which the route fills from Id, since no parameter is passed for it.
            Assert.Equal(new[] { p + "B", "n" + p + "B" }, R("searchid", new { TableName = "ltbl91", Id = ids[1], OtherFields = "code,name", Cond = "WHERE id=@id" }).ToObject<string[]>());
            JToken all = R("searchid", new { TableName = "ltbl91", Id = ids[1], Sql = Web.Xpr("*"), Cond = "WHERE id=@id" });
            // Sql "*" returns every column; the first two are id and code.
            Assert.Equal(new[] { ids[1].ToString(), p + "B" }, new[] { (string)all[0], (string)all[1] });
            var q = new { TableName = "", Id = ids[2], Sql = Web.Xpr("SELECT A.code FROM ltbl91 A"), Cond = "AND A.name=@n", Pars = new[] { Web.Par("@n", 0, "n" + p + "C") } };
            Assert.Equal(p + "C", (string)R("searchid", q)[0]);
            // The same query with B's id finds no row, because the name filter asks for C;
            // searchid then returns null.
            Null(Web.Post("searchid", new { q.TableName, Id = ids[1], q.Sql, q.Cond, q.Pars }));

            Assert.Equal("n" + p + "A", (string)R("searchcode", new { Code = p + "A", Sql = Web.Xpr("SELECT name FROM ltbl91") })[0]);
            Assert.Equal(ids[0].ToString(), (string)R("searchcode", new { TableName = "ltbl91", Code = p + "A", OtherFields = "id", Cond = "WHERE code=@code" })[0]);
            // An unmatched searchcode gives 400 with an empty body, unlike searchid's null.
            Assert.Equal("", Bad(Web.Post("searchcode", new { Code = p + "Z", Sql = Web.Xpr("SELECT name FROM ltbl91") })));

            // ">" returns the next code above the given one within the LIKE filter.
            Assert.Equal(p + "B", (string)R("searchnext", new { TableName = "ltbl91", Code = p + "A", OtherFields = "code", Operator = ">", Cond = "AND code LIKE @p", Pars = lk })[0]);
            // Index 1 is the code, because "*" puts id first.
            Assert.Equal(p + "C", (string)R("searchnext", new { TableName = "ltbl91", Code = p + "B", Sql = Web.Xpr("*"), Operator = ">", Cond = "AND code LIKE @p", Pars = lk })[1]);
            // Nothing lies above C, so the result is 400 with an empty body.
            Assert.Equal("", Bad(Web.Post("searchnext", new { Code = p + "C", Sql = Web.Xpr("SELECT A.code FROM ltbl91 A"), Operator = ">", Cond = "AND A.code LIKE @p", Pars = lk })));
            // "<" returns the nearest lower code, B rather than A.
            Assert.Equal(p + "B", (string)R("searchnext", new { TableName = "ltbl91", Code = p + "C", OtherFields = "code", Operator = "<", Cond = "AND code LIKE @p", Pars = lk })[0]);

            string[] Like(object body) => R("searchlike", body).Select(r => (string)r[0]).ToArray();
            Assert.Equal(new[] { p + "A", p + "B" }, Like(new { TableName = "ltbl91", OtherFields = "code", Field = "code", Value = p, Limit = 2 }));
            // Names start with "n" before p, so a plain match of p on name finds nothing; with
            // IsName all three are found.
            Assert.Empty(Like(new { TableName = "ltbl91", OtherFields = "code", Field = "name", Value = p, Limit = 9 }));
            Assert.Equal(3, Like(new { TableName = "ltbl91", OtherFields = "code", Field = "name", Value = p, IsName = 1, Limit = 9 }).Length);
            // With IsName, p followed by " B" still finds only the B user, whose name holds no
            // space.
            Assert.Equal(new[] { ids[1].ToString() }, Like(new { TableName = "ltbl91", Sql = Web.Xpr("*"), Field = "name", Value = p + " B", IsName = 1, Limit = 9 }));
            // Users were inserted as A, B, C, so only C has an id above B's.
            Assert.Equal(new[] { p + "C" }, Like(new { Sql = Web.Xpr("SELECT A.code FROM ltbl91 A WHERE A.id>@i"), Field = "A.code", Value = p, IsWhere = 1, Cond = "", Limit = 9, Pars = new[] { Web.Par("@i", 2, ids[1]) } }));

            Assert.Equal(new[] { p + "C", p + "B", p + "A" }, R("idfieldarr", new { TableName = "ltbl91", Field = "code", Cond = "WHERE code LIKE @p ORDER BY code DESC", Pars = lk }).Select(r => (string)r[0]));
            string[] every = R("idfieldarr", new { TableName = "ltbl91", Field = "id", Cond = "" }).Select(r => (string)r[0]).ToArray();
            // Assert.Subset checks that the returned ids include the three new users and the admin
            // id 1.
            Assert.Subset(every.ToHashSet(), ids.Select(i => i.ToString()).Append("1").ToHashSet());
            Web.NeedLogin("searchid", "searchcode", "searchnext", "searchlike", "idfieldarr");

            string t = "tt_" + p;
            Web.Exec($"CREATE TABLE {t} (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(60), FULLTEXT(name)); INSERT INTO {t} (name) VALUES ('walnut tree'), ('oak tree')");
            try
            {
                // With FullText, the partial word "waln" matches only "walnut tree" through the
                // FULLTEXT index.
                Assert.Equal(new[] { "walnut tree" }, Like(new { Sql = Web.Xpr($"SELECT name FROM {t} WHERE id>0"), Field = "name", Value = "waln", IsWhere = 1, FullText = 1, Cond = "", Limit = 9 }));
            }
            finally
            {
                Web.Exec($"DROP TABLE {t}");
            }
        }

        /// <summary>
        /// The fields starting with R give the acting user and form that the change is logged
        /// under, and RActInfo supplies the logged text.
        /// </summary>
        static object Change(uint id, string oldPp, string newPp, string retype, string info) =>
            new { UserId = id, UserType = 0, OldPp = oldPp, NewPp = newPp, Retype = retype, RUserId = 1, RUserType = 0, RActForm = 9, RActInfo = info };

        [Fact]
        public void ChangePassword()
        {
            uint id = User(p, "old1");
            // A wrong old password gives 400 with an empty body and leaves the password unchanged.
            Assert.Equal("", Bad(Web.Post("changepassword", Change(id, "bad", "new1", "password", ""))));
            Assert.Equal(id, (uint)Web.Login(p, "old1")["Item1"]);
            Null(Web.Post("changepassword", Change(id, "old1", "new1", "password", "/" + p)));
            Assert.Equal(JTokenType.Null, Web.Login(p, "old1").Type);
            Assert.Equal(id, (uint)Web.Login(p, "new1")["Item1"]);
            // Info starting with "/" is logged as "change password:" followed by the user id and
            // the info, with sub 0.
            Assert.Equal(1L, Convert.ToInt64(Web.Scalar("SELECT COUNT(*) FROM general.useract WHERE userid=1 AND form=9 AND sub=0 AND info=@i", ("@i", $"change password:{id}/{p}"))));
            // Info starting with "*" lets the change through despite the wrong old password and
            // empty retype. It is logged without the asterisk, with sub set to the user id.
            Null(Web.Post("changepassword", Change(id, "wrong", "new2", "", "*own" + p)));
            Assert.Equal(id, (uint)Web.Login(p, "new2")["Item1"]);
            Assert.Equal(1L, Convert.ToInt64(Web.Scalar("SELECT COUNT(*) FROM general.useract WHERE sub=@s AND info=@i", ("@s", id), ("@i", "own" + p))));
        }

        [Fact]
        public void InitPassword()
        {
            string t = "tt_" + p;
            Web.Exec($"CREATE TABLE {t} LIKE ltbl91");
            try
            {
                object person = Web.Scalar("INSERT INTO persons (surname) VALUES ('de  la Cruz'); SELECT LAST_INSERT_ID()");
                // Rows 1 and 2 have an empty and a null hash. Row 3 keeps its hash. Row 4 has no
                // person. The surname has a double space.
                Web.Exec($"INSERT INTO {t} (id,firstname,personid,passwordh) VALUES (1,' Ann ',@i,''),(2,'Bob',@i,NULL),(3,'Cy',@i,'kept'),(4,'Bo',0,'')", ("@i", person));
                Assert.Equal(3, (int)Web.PostJson("initpassword", new { TableName = t }));
                // Expected hashes: surname word initials DLC plus the trimmed, uppercased first
                // name. Row 4 has no surname, so it uses the name alone.
                Assert.Equal(new[] { Sha("DLCANN"), Sha("DLCBOB"), "kept", Sha("BO") }, Enumerable.Range(1, 4).Select(i => (string)Web.Scalar($"SELECT passwordh FROM {t} WHERE id={i}")));
                // A second run finds no empty hashes left and updates nothing.
                Assert.Equal(0, (int)Web.PostJson("initpassword", new { TableName = t }));
            }
            finally
            {
                Web.Exec($"DROP TABLE {t}");
            }
        }

        [Fact]
        public void Authentication()
        {
            uint id = User(p, "pw1");
            string pin = (string)Web.Login(p, "pw1")["Item4"];
            HttpStatusCode Send(string cred, string pw)
            {
                // The body changes the user's own password, so a successful request is visible as
                // a working login.
                var r = new HttpRequestMessage(HttpMethod.Post, Web.Url + "/changepassword") { Content = new StringContent(JsonConvert.SerializeObject(Change(id, "", pw, "", "")), Encoding.UTF8, "application/json") };
                if (cred != null)
                    r.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(cred)));
                return client.SendAsync(r).Result.StatusCode;
            }
            Assert.Equal(HttpStatusCode.Unauthorized, Send(null, "x1"));
            // Appending a digit gives a wrong pin. Each rejected try uses a different new
            // password, so any change that slipped through would make the pw1 login below fail.
            Assert.Equal(HttpStatusCode.Unauthorized, Send($"{id}:{pin}0", "x2"));
            Assert.Equal(HttpStatusCode.Unauthorized, Send($"{id + 1}:{pin}", "x3"));
            Assert.Equal(id, (uint)Web.Login(p, "pw1")["Item1"]);
            // The matching id and pin are accepted, and the password becomes pw2.
            Assert.Equal(HttpStatusCode.OK, Send($"{id}:{pin}", "pw2"));
            Assert.Equal(id, (uint)Web.Login(p, "pw2")["Item1"]);
            var preflight = new HttpRequestMessage(HttpMethod.Options, Web.Url + "/changepassword");
            preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
            HttpResponseMessage answer = client.SendAsync(preflight).Result;
            // The preflight reply allows any origin and echoes the requested header.
            Assert.Equal("*", Assert.Single(answer.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Equal("content-type", Assert.Single(answer.Headers.GetValues("Access-Control-Allow-Headers")));
        }
    }
}
