/*
 * Helpers that reach the running program over HTTP and its MySQL database directly, for use by the
 * tests. HTTP calls block on their tasks. Calls that need login carry a Basic header that is built
 * from one ADMIN login and then cached in a static field. Database helpers open a new connection
 * for each statement. Test parallelization is turned off for the whole assembly because tests
 * share this cached login and the same database rows.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyriVel.Tests
{
    /// <summary>
    /// Talks to the program as test.sh starts it (SYRIVEL_URL) and to its database (SYRIVEL_DB).
    /// </summary>
    public static class Web
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SYRIVEL_URL") ?? "http://127.0.0.1:8088";
        public static readonly string Db = Environment.GetEnvironmentVariable("SYRIVEL_DB") ?? "Server=127.0.0.1;Port=3307;Database=users;Uid=root;Pwd=";
        /// <summary>
        /// One shared client for all requests; a call that takes longer than 60 seconds fails
        /// instead of hanging.
        /// </summary>
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Null until the first request that needs login, then reused for the rest of the run.
        /// </summary>
        static string auth;

        /// <summary>
        /// The SQL that clients send: the bytes that TSecurity.DecryptXpr reads.
        /// </summary>
        public static byte[] Xpr(string sql) => Encoding.UTF8.GetBytes(sql).Select(b => (byte)(b ^ 0x5A)).ToArray();

        /// <summary>
        /// Value is sent as a string through ToString, so a null value throws here.
        /// </summary>
        public static object Par(string name, int type, object value) => new { Name = name, Type = type, Value = value.ToString() };

        public static HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null, bool login = true)
        {
            var request = new HttpRequestMessage(method, Url + "/" + path) { Content = content };
            if (login)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Auth());
            return client.SendAsync(request).Result;
        }

        public static HttpResponseMessage Post(string path, object body, bool login = true) =>
            Send(HttpMethod.Post, path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"), login);

        /// <summary>
        /// Each route answers 401 to a request without login.
        /// </summary>
        public static void NeedLogin(params string[] routes)
        {
            foreach (string route in routes)
                Xunit.Assert.Equal(route + ":" + HttpStatusCode.Unauthorized, route + ":" + Post(route, new { }, false).StatusCode);
        }

        public static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// The reply of a route that answers 200, as JSON; a route that returns Ok(JSON.Serialize(x)) sends a JSON
        /// string holding JSON, which is read once more.
        /// </summary>
        public static JToken Json(HttpResponseMessage response)
        {
            string text = Text(response);
            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception(response.StatusCode + ": " + text);
            JToken token = JToken.Parse(text);
            // Only a string whose first character can start a JSON value is parsed again; if it
            // does not parse, the original string token is returned.
            if (token.Type == JTokenType.String && ((string)token).Length > 0 && "[{\"-0123456789ntf".IndexOf(((string)token)[0]) >= 0)
            {
                try { return JToken.Parse((string)token); } catch (JsonReaderException) { }
            }
            return token;
        }

        public static JToken PostJson(string path, object body) => Json(Post(path, body));

        public static JToken Login(string code, string password) =>
            Json(Post("login", new { Cc = code, Pp = password, UserType = 0, AppSettings = "" }, false));

        static string Auth()
        {
            if (auth == null)
            {
                JToken user = Login("ADMIN", "admin123");
                // The Basic credentials are the Item1 and Item4 fields of the login reply, joined
                // by a colon and Base64-encoded.
                auth = Convert.ToBase64String(Encoding.ASCII.GetBytes(user["Item1"] + ":" + user["Item4"]));
            }
            return auth;
        }

        public static int Exec(string sql, params (string, object)[] pars) => Run(sql, pars, cmd => cmd.ExecuteNonQuery());

        public static object Scalar(string sql, params (string, object)[] pars) => Run(sql, pars, cmd => cmd.ExecuteScalar());

        static T Run<T>(string sql, (string, object)[] pars, Func<MySqlCommand, T> run)
        {
            using (var conn = new MySqlConnection(Db))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                // Parameters are bound by name, so each name must match its placeholder in the
                // SQL, @ sign included.
                foreach (var (name, value) in pars) cmd.Parameters.AddWithValue(name, value);
                return run(cmd);
            }
        }
    }
}
