/*
 * Gives the tests their way into the running site and its MySQL database. HTTP calls go through
 * one shared client that adds the login cookie per request. SQL runs on a new connection per call,
 * with parameters passed as name-value pairs. Login fetches a token once per user name and caches
 * it, and Unique hands out names that differ within a run. Ports come from WEB_PORT and DB_PORT,
 * with defaults, and test parallelization is off for the assembly, so tests use the shared site
 * and data one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The running site (./run.sh test starts it) and its database, as the tests reach them.
    /// </summary>
    public static class Site
    {
        public static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("WEB_PORT") ?? "8080");
        public static readonly string Db = "Server=127.0.0.1;Port=" + (Environment.GetEnvironmentVariable("DB_PORT") ?? "3307")
            + ";Database=elvirix;Uid=elvirix;Pwd=elvirix;CharSet=utf8mb4;SslMode=None";
        /// <summary>
        /// Cookies are off so each request carries only the token given to Send. Redirects are not
        /// followed, so tests see the site's own status code.
        /// </summary>
        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
        /// <summary>
        /// Starting from the low 20 bits of the tick count makes names from separate runs against
        /// the same database unlikely to clash; Interlocked keeps concurrent calls distinct.
        /// </summary>
        static int _Seq = Environment.TickCount & 0xFFFFF;
        static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();

        /// <summary>
        /// For calls into Business inside the test process: its fyydbconn (App.config, port 3307) follows DB_PORT
        /// where the host lets the entry change.
        /// </summary>
        public static void InProcess()
        {
            var entry = System.Configuration.ConfigurationManager.ConnectionStrings["fyydbconn"];
            // When the configuration is read-only, the entry keeps its App.config value.
            if (!entry.IsReadOnly())
            {
                entry.ConnectionString = Db;
            }
        }

        /// <summary>A name no other test uses.</summary>
        public static string Unique(string prefix)
        {
            return prefix + System.Threading.Interlocked.Increment(ref _Seq);
        }

        public static HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null, string token = null)
        {
            var request = new HttpRequestMessage(method, Url + path) { Content = content };
            if (token != null)
            {
                // The token travels as the session cookie; without one, the request is anonymous.
                request.Headers.Add("Cookie", "bralevan_cookie=" + token);
            }
            // Blocks on the task; the shared client allows up to three minutes.
            return Client.SendAsync(request).Result;
        }

        public static string Text(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public static JObject Json(this HttpResponseMessage response)
        {
            return JObject.Parse(response.Text());
        }

        public static HttpResponseMessage Get(string path, string token = null)
        {
            return Send(HttpMethod.Get, path, null, token);
        }

        public static HttpResponseMessage Post(string path, IDictionary<string, string> form, string token = null)
        {
            return Send(HttpMethod.Post, path, new FormUrlEncodedContent(form), token);
        }

        /// <summary>POST /api with the envelope; Data is serialised unless it is a string already.</summary>
        public static JObject Api(string function, object data, string token)
        {
            // A string Data is sent as is and anything else is serialised first, so Data always
            // reaches the site as JSON text inside the envelope.
            var envelope = new { FunctionName = function, TOKEN = token, Data = data as string ?? JsonConvert.SerializeObject(data) };
            return Send(HttpMethod.Post, "/api", new StringContent(JsonConvert.SerializeObject(envelope), Encoding.UTF8, "application/json")).Json();
        }

        /// <summary>A login token of the user, through POST /api login.</summary>
        public static string Login(string name = "admin", string password = "admin")
        {
            // The cache is keyed by name only, so a later call with another password gets the
            // cached token.
            lock (Tokens)
            {
                if (!Tokens.ContainsKey(name))
                {
                    JObject answer = Api("login", new { Name = name, Password = password }, null);
                    // Status 0 means success; otherwise the whole answer becomes the exception
                    // message. Data is itself JSON text that holds TOKEN.
                    Assert(answer["Status"].Value<int>() == 0, answer.ToString());
                    Tokens[name] = JObject.Parse(answer["Data"].Value<string>())["TOKEN"].Value<string>();
                }
                return Tokens[name];
            }
        }

        /// <summary>A new active user with password "pw" and the given roles; its ID.</summary>
        public static long AddUser(string loginName, string roleIds = "")
        {
            // Every user gets the same stored password value and STATUS 1; the new ID comes back
            // through Insert's LastInsertedId.
            return Insert("insert into Org_user (GUID, LOGINNAME, PASSWORD, CNNAME, ROLEIDS, STATUS, VER) values (@g, @n, '8FE4C11451281C094A6578E6DDBF5EED', @n, @r, 1, 1)",
                "g", Guid.NewGuid().ToString(), "n", loginName, "r", roleIds);
        }

        public static MySqlCommand Command(MySqlConnection connection, string sql, object[] args)
        {
            var command = new MySqlCommand(sql, connection);
            // Reads args in pairs; a trailing name without a value is ignored, so ("n", x, "c")
            // binds only @n.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                command.Parameters.AddWithValue("@" + args[i], args[i + 1]);
            }
            return command;
        }

        /// <summary>Runs SQL with parameters given as name, value, name, value...; the last insert ID.</summary>
        public static long Insert(string sql, params object[] args)
        {
            // Each call opens and disposes its own connection, so no transaction spans two calls.
            using (var connection = new MySqlConnection(Db))
            {
                connection.Open();
                var command = Command(connection, sql, args);
                command.ExecuteNonQuery();
                return command.LastInsertedId;
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var connection = new MySqlConnection(Db))
            {
                connection.Open();
                // Gives the first column of the first row.
                return Command(connection, sql, args).ExecuteScalar();
            }
        }

        /// <summary>
        /// Throws a plain exception; Login uses it when the site refuses a login.
        /// </summary>
        static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception(message);
            }
        }
    }
}
