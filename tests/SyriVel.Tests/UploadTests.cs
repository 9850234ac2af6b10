/*
 * Integration tests for file upload that send multipart posts to /uploadfile and then check the
 * outcome through /uploadresult, direct SQL on the database, and other routes. The Upload helper
 * ties each post to a random uploadId and picks a mode with execAfter; the tests use 1 for product
 * images, 2 for the company logo, 3 for Excel header lines and 4 for importing a product list.
 * Some tests change database rows directly with Web.Exec and delete or restore them afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyriVel.Tests
{
    public class UploadTests
    {
        static readonly Random rnd = new Random();

        static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));

        static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                // SetPixel(1, 1) throws for a width or height below 2, so every caller passes
                // sizes of at least 2; the tests use 7x5 and 9x4.
                bitmap.SetPixel(1, 1, Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Posts the file to /uploadfile with execAfter and the form fields, then gives its /uploadresult.
        /// </summary>
        static string Upload(int execAfter, byte[] file, params (string, string)[] fields)
        {
            // The id links this post to its /uploadresult reply, so it is drawn at random to keep
            // separate uploads from sharing one.
            int id = rnd.Next(1, int.MaxValue);
            var form = new MultipartFormDataContent { { new StringContent(id.ToString()), "uploadId" }, { new StringContent(execAfter.ToString()), "execAfter" } };
            foreach (var (name, value) in fields)
                form.Add(new StringContent(value), name);
            form.Add(new ByteArrayContent(file), "file", "upload.bin");
            HttpResponseMessage response = Web.Send(HttpMethod.Post, "uploadfile", form);
            string result = (string)Web.PostJson("uploadresult", id);
            // A result starting with 丢 is the error form and must come with 400; any other result
            // must come with 200.
            Assert.Equal(result.StartsWith("丢") ? HttpStatusCode.BadRequest : HttpStatusCode.OK, response.StatusCode);
            // A second read of the same id must give an empty string, so the result can be
            // collected only once.
            Assert.Equal("", (string)Web.PostJson("uploadresult", id));
            return result;
        }

        [Fact]
        public void ProductImageIsStoredRetrievedAndDownloaded()
        {
            byte[] png = Png(7, 5);
            string name = "p" + Guid.NewGuid().ToString("N") + ".png";
            string id = Upload(1, png, ("Database", "users"), ("ImageTable", "dbfile19"), ("FileName", name));
            // The width=7 AND height=5 filter makes the query return the name only if the stored
            // size matches the generated PNG.
            Assert.Equal(name, Web.Scalar("SELECT filename FROM dbfile19 WHERE id=@id AND width=7 AND height=5", ("@id", id)));

            var file = new { SaveFolder = "temp", Database = "users", ImageTable = "dbfile19", ImageId = uint.Parse(id), FileName = "" };
            // With an empty FileName the route answers with the stored name; the next call shows
            // that a given FileName is returned instead.
            Assert.Equal(name, (string)Web.PostJson("retrievefile", file));
            Assert.Equal("r.png", (string)Web.PostJson("retrievefile", new { file.SaveFolder, file.Database, file.ImageTable, file.ImageId, FileName = "r.png" }));
            // The reply is width, height and the stored bytes as Base64, so the bytes must equal
            // the uploaded PNG exactly.
            Assert.Equal(new[] { "7", "5", Convert.ToBase64String(png) }, Web.PostJson("downloadfile", file).ToObject<string[]>());
            // ImageId 0 matches no stored image, and the route then answers with a JSON null.
            Assert.Equal(JTokenType.Null, Web.PostJson("downloadfile", new { file.Database, file.ImageTable, ImageId = 0 }).Type);
            Web.Exec("DELETE FROM dbfile19 WHERE id=@id", ("@id", id));
        }

        [Fact]
        public void CompanyLogoSetsTheLogoSizeThatCompanyShows()
        {
            // Saves the logo columns of setup row 1 before the upload overwrites them, so the
            // finally block can put them back.
            object[] old = new[] { "iwidth", "iheight", "logomain" }.Select(c => Web.Scalar($"SELECT {c} FROM setup WHERE id=1")).ToArray();
            try
            {
                string id = Upload(2, Png(9, 4), ("Database", "users"), ("ImageTable", "dbfile11"), ("FileName", "logo.png"));
                Assert.Equal("logo.png", Web.Scalar("SELECT filename FROM dbfile11 WHERE id=@id AND width=9 AND height=4", ("@id", id)));
                JToken company = Web.Json(Web.Send(HttpMethod.Get, "company", login: false));
                // The company route must report the 9x4 size of the uploaded logo, read here
                // without login.
                Assert.Equal("9x4", company["logoWidth"] + "x" + company["logoHeight"]);
            }
            finally
            {
                Web.Exec("UPDATE setup SET iwidth=@w, iheight=@h, logomain=@l WHERE id=1", ("@w", old[0]), ("@h", old[1]), ("@l", old[2]));
                // After the direct SQL write, this asks the server to drop its cached row 1 of
                // table index 0, which matches setup id 1.
                Web.PostJson("cachedeleterow", new { TableIndex = 0, Id = 1 });
            }
        }

        [Fact]
        public void ExcelHeadersGiveTheHeaderLineOrTheErrorText()
        {
            // Mode 3 returns the first row of the sheet joined with commas.
            Assert.Equal("Code,Name,Unit,HCode,Pcode", Upload(3, Data("items.xlsx"), ("Tab", "product")));
            string error = Upload(3, Data("empty.xlsx"), ("Tab", "product"));
            Assert.StartsWith("丢", error);
            // The error text begins with the error mark and ends with the Tab value.
            Assert.EndsWith("product", error);
        }

        [Fact]
        public void ProductListInsertsRowsAndUpdatesThemOnTheNextUpload()
        {
            // Packs the row count and the minimum pcode, HCode and Name for one Code into a single
            // "count|pcode|HCode|Name" string.
            string Row(string code) => (string)Web.Scalar("SELECT CONCAT_WS('|', COUNT(*), MIN(pcode), MIN(HCode), MIN(Name)) FROM product WHERE Code=@c", ("@c", code));
            // Each pair after Tab maps a product column to the sheet column of the same name.
            var fields = new[] { ("Tab", "product"), ("Code", "Code"), ("HCode", "HCode"), ("Name", "Name") };
            Web.Exec("DELETE FROM product WHERE Code IN ('A1', 'b2')");
            Assert.Equal("", Upload(4, Data("items.xlsx"), fields));
            string a1 = Row("A1");
            // A count of 1 shows that the import stored A1 only once; pcode is given by the
            // server, so any digits are accepted.
            Assert.Matches(@"^1\|\d+\|H3\|Apple again$", a1);
            Assert.Matches(@"^1\|\d+\|H2\|Banana$", Row("b2"));

            Web.Exec("UPDATE product SET Name='old', HCode='' WHERE Code='A1'");
            Assert.Equal("", Upload(4, Data("items.xlsx"), fields));
            // After Name and HCode are damaged, a second import must restore the same string,
            // pcode included, so the existing row is updated and no new row is added.
            Assert.Equal(a1, Row("A1"));
        }
    }
}
