/*
 * Tests library helpers directly: spreadsheet reading and import into a scratch MySQL table,
 * reader getters on NULL and typed columns, the wait form's message, and the JSON media
 * formatter's reading and writing. The Excel tests read fixture files from the data folder of the
 * test output, and the import test points the library's static connection settings at the test
 * database before building a TConnection, dropping its table in finally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Text;
using JilFormatter1;
using MySqlConnector;
using TLibs;
using TWebApi;
using Xunit;

namespace SyriVel.Tests
{
    public class LibraryTests
    {
        static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        static readonly string Items = Path.Combine(Dir, "items.xlsx"), Empty = Path.Combine(Dir, "empty.xlsx");

        [Fact]
        public void ExcelReading()
        {
            Assert.Equal("Code,Name,Unit,HCode,Pcode", TExcel.GetHeaders(Items));
            Assert.Equal("", TExcel.GetHeaders(Empty));
            // Assert.Throws needs the exact type Exception, so a subclass thrown here would fail
            // the test.
            Assert.Throws<Exception>(() => TExcel.ReadAll(Empty, r => { }, r => { }));
            var names = new List<string>();
            // The first callback receives the reader at the header row and the second once per
            // data row.
            TExcel.ReadAll(Items, r =>
            {
                Assert.Equal(1, r.HeaderIndex("Name"));
                // An empty header name gives -1, while a missing one throws.
                Assert.Equal(-1, r.HeaderIndex(""));
                Assert.Throws<Exception>(() => r.HeaderIndex("Price"));
            }, r => names.Add(r.ReadString(1) + "/" + r.ReadString(2)));
            // Four data rows: the third has an empty code and unit, and the last repeats code A1.
            Assert.Equal(new[] { "Apple/KG", "Banana/PC", "Nothing/", "Apple again/KG" }, names);
            using (var s = File.OpenRead(Items))
            using (var r = TExcel.ExcelReader(s, Items))
                Assert.Equal(new[] { "A1", "b2" }, TExcel.ExcelRead(r, x => x.ReadString(0), x => x.ReadString(0).Length > 0, 1, 2));
            names.Clear();
            using (var s = File.OpenRead(Items))
            using (var r = TExcel.ExcelReader(s, Items))
                TExcel.ExcelProcess(r, x => names.Add(x.ReadString(1)), x => x.ReadString(0).Length > 0, 2);
            Assert.Equal(new[] { "Banana", "Apple again" }, names);
        }

        [Fact]
        public void ExcelImport()
        {
            var cs = new MySqlConnectionStringBuilder(Web.Db);
            (TApp.Server, TApp.Database, TApp.Uid, TApp.Pwd, TConnection.Port) = (cs.Server, cs.Database, cs.UserID, cs.Password, cs.Port);
            var conn = new TConnection();
            // A tick-based table name keeps runs apart; rows lists every row after a given Id as
            // Code/Name/Unit, joined by commas.
            string t = "imp" + DateTime.Now.Ticks, rows = $"select group_concat(concat(Code, '/', Name, '/', Unit) order by Id) from {t} where Id > @i";
            Web.Exec($"create table {t} (Id int unsigned auto_increment primary key, Code varchar(20) default '', Name varchar(60) default '', Unit varchar(10) default '')");
            try
            {
                var d = new NameValueCollection { { "Code", "Code" }, { "Name", "Name" }, { "Unit", "Unit" } };
                var imp = new ImportExcel(d, new[] { "Code", "Name", "Unit" });
                Dictionary<string, uint>[] dicts = imp.GetDictArr(Items, new[] { "Code", "Unit" });
                // The keys are the distinct column values in the order "", A1, B2: b2 is folded to
                // B2 and the Nothing row gives the empty key.
                Assert.Equal(new[] { "", "A1", "B2" }, dicts[0].Keys);
                Assert.Equal(new[] { "", "KG", "PC" }, dicts[1].Keys);
                // Asking for one column gives the same keys, so each column's dictionary does not
                // depend on the others requested.
                Assert.Equal(dicts[0].Keys, imp.GetDictArr(Items, new[] { "Code" })[0].Keys);
                // Returns the keys absent from the allowed list, joined by commas, or empty text
                // when all are allowed; given a name, it throws with the values in the message
                // instead.
                Assert.Equal("PC", imp.InvalidValues(new[] { "", "KG" }, dicts[1]));
                Assert.Equal("", imp.InvalidValues(new[] { "", "KG", "PC" }, dicts[1]));
                Assert.Equal("Błędne wartości dla wyliczenia «unit»: KG, PC.", Assert.Throws<Exception>(() => imp.InvalidValues(new[] { "" }, dicts[1], "unit")).Message);
                Web.Exec($"insert into {t} (Code) values (''), ('A1')");
                object a1 = Web.Scalar($"select Id from {t} where Code = 'A1'");
                // Codes not found in the table are returned, and found ones get the table's Id as
                // their dictionary value; the empty code is matched by the '' row inserted above.
                Assert.Equal("B2", imp.InvalidCodes(conn, t, dicts[0]));
                Assert.Equal(Convert.ToUInt32(a1), dicts[0]["A1"]);
                Assert.Equal("Brak definicji «item»: B2.", Assert.Throws<Exception>(() => imp.InvalidCodes(conn, t, dicts[0], "item")).Message);

                // With false every file row is inserted as read, including the empty-code row and
                // the repeated A1, and b2 keeps its case.
                imp.ImportRows(conn, t, Items, false);
                Assert.Equal("A1/Apple/KG,b2/Banana/PC,/Nothing/,A1/Apple again/KG", Web.Scalar(rows, ("@i", a1)));

                object old = Web.Scalar($"insert into {t} (Name, Unit) values ('A1', 'old'); select last_insert_id()");
                var lookup = new ImportExcel(new NameValueCollection { { "Name", "Code" }, { "Unit", "Unit" } }, new[] { "Name", "Unit" });
                // With true the existing row whose Name is A1 has its unit changed from old to KG,
                // and only one new row, for b2, follows it; Id > old - 1 puts old itself in the
                // listing.
                lookup.ImportRows(conn, t, Items, true);
                Assert.Equal("/A1/KG,/b2/PC", Web.Scalar(rows, ("@i", Convert.ToUInt32(old) - 1)));
                // Listing Unit before Name makes the same import throw.
                Assert.Throws<Exception>(() => new ImportExcel(d, new[] { "Unit", "Name" }).ImportRows(conn, t, Items, true));
            }
            finally
            {
                Web.Exec($"drop table {t}");
            }
        }

        [Fact]
        public void MyReaderDefaults()
        {
            using (var c = new MySqlConnection(Web.Db))
            using (var cmd = new MySqlCommand("select null, '7', cast('2024-03-05' as datetime), 2.50, 1", c))
            {
                c.Open();
                using (var dr = cmd.ExecuteReader())
                {
                    var r = new MyReader(dr);
                    Assert.True(r.Read());
                    var day = new DateTime(1, 1, 1);
                    // Every getter, with or without X, turns the NULL in column 0 into its type's
                    // default: empty text, zero, DateTime(1,1,1) or false; only GetValue gives
                    // null.
                    Assert.Equal(new object[] { "", "", 0, 0, 0u, 0u, 0L, 0L, 0ul, 0ul, (ushort)0, (ushort)0, (byte)0, (byte)0, 0m, 0m, 0, 0, day, day, false, false, null, (byte)0, 0 },
                        new object[] { r.GetString(0), r.GetStringX(0), r.GetInt32(0), r.GetInt32X(0), r.GetUInt32(0), r.GetUInt32X(0), r.GetInt64(0), r.GetInt64X(0),
                            r.GetUInt64(0), r.GetUInt64X(0), r.GetUInt16(0), r.GetUInt16X(0), r.GetByte(0), r.GetByteX(0), r.GetDecimal(0), r.GetDecimalX(0),
                            r.GetDateInt(0), r.GetDateIntX(0), r.GetDateTime(0), r.GetDateTimeX(0), r.GetBoolean(0), r.GetBooleanX(0), r.GetValue(0), r.StrByte(0), r.StrInt(0) });
                    // The text '7' is parsed by StrByte and StrLong, the date 2024-03-05 becomes
                    // 2024 × 10000 + 3 × 100 + 5 = 20240305, and the integer 1 reads as true.
                    Assert.Equal(new object[] { "7", (byte)7, 7L, 20240305, 2.50m, true, 1 },
                        new object[] { r.GetString(1), r.StrByte(1), r.StrLong(1), r.GetDateInt(2), r.GetDecimal(3), r.GetBoolean(4), r.GetInt32(4) });
                }
            }
        }

        [Fact]
        public void MsgWaitShowsMessage()
        {
            using (var w = new TMsgWait())
            {
                // The form stays hidden until a message is set, and a later message replaces the
                // text of its first control.
                Assert.False(w.Visible);
                w.SetMessage("Loading");
                Assert.True(w.Visible);
                w.SetMessage("Saving 2");
                Assert.Equal("Saving 2", w.Controls[0].Text);
            }
        }

        public class Order
        {
            public int Id;
            public string Name;
            public decimal[] Prices;
        }

        [Fact]
        public void JilFormatterReadsAndWrites()
        {
            var f = new JilMediaTypeFormatter();
            // Writing through the formatter sets the content type to application/json and keeps ü
            // as a raw UTF-8 character rather than an escape.
            var reply = new ObjectContent<Order>(new Order { Id = 7, Name = "Tea ü", Prices = new[] { 1.5m } }, f);
            Assert.Equal("application/json", reply.Headers.ContentType.MediaType);
            Assert.Equal("{\"Id\":7,\"Name\":\"Tea ü\",\"Prices\":[1.5]}", Encoding.UTF8.GetString(reply.ReadAsByteArrayAsync().Result));
            // The formatter also reads text/json bodies, fills a decimal array from JSON numbers,
            // and reads a bare number as the whole value.
            Order o = new StringContent("{\"Id\":9,\"Name\":\"Milk ü\",\"Prices\":[2.25,3]}", Encoding.UTF8, "text/json").ReadAsAsync<Order>(new[] { f }).Result;
            Assert.Equal((9, "Milk ü", 2.25m, 3m), (o.Id, o.Name, o.Prices[0], o.Prices[1]));
            Assert.Equal(42, new StringContent("42", Encoding.UTF8, "application/json").ReadAsAsync<int>(new[] { f }).Result);
        }
    }
}
