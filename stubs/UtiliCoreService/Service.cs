// Stand-in for the cloud web service that UtiliCore.Pmac calls over HTTP, which can't be had
// here. It listens on loopback with Basic authentication and answers the seven requests the code
// makes: channels, headers and data from a folder of .dat files (read through the .dat reader
// stand-in), alarms from and requests into a SQLite file. Field names are those UtiliCore.Pmac's
// classes declare.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using tellano.timeSeriesData;

namespace UtiliCoreService
{
    /// <summary>
    /// A background thread takes each request off the listener and queues it to the thread pool,
    /// where Handle answers 401 unless the Authorization header matches the configured user name
    /// and password. Otherwise Handle sends Answer's result as JSON. Answer chooses the reply by
    /// URL path. Stream lists, headers and samples come from .dat files named "site_channel.dat",
    /// while alarms and requests go to the SQLite file, with a new connection for each call. For
    /// four-value records GetPMACData sends the value that substream picks, otherwise the only
    /// value, and it drops missing samples. Unknown paths and absent streams answer 404, and other
    /// failures answer 400 with the exception's message. Times travel as milliseconds since the
    /// Unix epoch. Dispose closes the listener, so GetContext throws and the serving thread
    /// returns.
    /// </summary>
    public sealed class Service : IDisposable
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        private readonly HttpListener listener = new HttpListener();
        private readonly string datFolder;
        private readonly string database;
        private readonly string username;
        private readonly string password;

        /// <summary>
        /// Listens at http://127.0.0.1:port/; makes the alarm and request tables when missing.
        /// </summary>
        public Service(int port, string datFolder, string database, string username, string password)
        {
            this.datFolder = datFolder;
            this.database = database;
            this.username = username;
            this.password = password;
            Execute("CREATE TABLE IF NOT EXISTS Alarm (siteId INTEGER, siteName TEXT, entryDate INTEGER, alarmDate INTEGER, highPriority INTEGER, description TEXT, channel INTEGER);" +
                "CREATE TABLE IF NOT EXISTS Request (requestId INTEGER PRIMARY KEY AUTOINCREMENT, requestAppId INTEGER, insertDate TEXT, siteId TEXT, channel TEXT, currentStep INTEGER, comment TEXT, status INTEGER, statusName TEXT);" +
                "CREATE TABLE IF NOT EXISTS RequestItem (requestId INTEGER, type INTEGER, start INTEGER, bank INTEGER, line INTEGER, field INTEGER, step INTEGER, newValues TEXT)", null);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("usage: UtiliCoreService <port> <dat folder> <sqlite file> <username> <password>");
                return;
            }
            using (new Service(int.Parse(args[0]), args[1], args[2], args[3], args[4]))
            {
                Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/ until stopped");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string given = context.Request.Headers["Authorization"] ?? "";
                string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
                if (given != expected)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"pmac\"");
                    context.Response.Close();
                    return;
                }
                try
                {
                    Reply(context, JsonConvert.SerializeObject(Answer(context.Request)));
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = ex is FileNotFoundException ? 404 : 400;
                    Reply(context, ex.Message);
                }
            }
            catch (HttpListenerException)
            {
                // The client went away.
            }
        }

        private static void Reply(HttpListenerContext context, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private object Answer(HttpListenerRequest request)
        {
            // Some requests carry a JSON object as the whole query string.
            string query = Uri.UnescapeDataString(request.Url.Query.TrimStart('?'));
            System.Collections.Specialized.NameValueCollection args = request.QueryString;
            switch (request.Url.AbsolutePath)
            {
                case "/DataSupportService.ashx/GetAvailableChannelListForExport":
                    return Directory.GetFiles(datFolder, "*.dat").Select(Stream).Where(s => s != null)
                        .Select(s => new { siteId = s[0], channelId = s[1], active = "1" }).ToList();
                case "/Data.ashx/GetPMACDatHeader":
                    DatContents contents = new DatFileReader(DatFile((string)JObject.Parse(query)["streamId"])).Contents;
                    DatHeader header = contents.Header;
                    return new
                    {
                        siteName = header.Id, strategy = (int)header.Strategy, year = header.Start.Year, month = header.Start.Month, day = header.Start.Day,
                        hour = header.Start.Hour, minute = header.Start.Minute, second = header.Start.Second, rate = header.Rate,
                        measurand = header.Measurand, unit = header.Unit, range = header.Range, offset = header.Offset,
                        endDate = Milliseconds(contents.GetLastReadTime()),
                    };
                case "/Data.ashx/GetPMACData":
                    DatContents data = new DatFileReader(DatFile(args["streamId"])).Contents;
                    int substream = int.Parse(args["substream"]);
                    return data.GetData(Epoch.AddMilliseconds(long.Parse(args["start"])), Epoch.AddMilliseconds(long.Parse(args["end"])))
                        .Where(r => r.Values != null)
                        .Select(r => new { ts = Milliseconds(r.ReadTime), v = r.Values.Length == 4 ? r.Values[substream] : r.Values[0] }).ToList();
                case "/DataSupportService.ashx/GetLatestAlarms":
                    return Query("SELECT siteId, siteName, entryDate, alarmDate, highPriority, description, channel FROM Alarm WHERE entryDate > $since ORDER BY entryDate",
                        new Dictionary<string, object> { { "$since", (long)JObject.Parse(query)["lastExported"] } });
                case "/External.ashx/NewUpdateMessage":
                    long id = (long)Execute("INSERT INTO Request (requestAppId, insertDate, siteId, channel, currentStep, comment, status, statusName) VALUES ($app, $date, $site, $channel, $step, $comment, $status, $name); SELECT last_insert_rowid()",
                        Parameters(args, "requestappid", "$app", "insertdate", "$date", "siteid", "$site", "channel", "$channel", "currentstep", "$step", "comment", "$comment", "status", "$status", "statusname", "$name"));
                    return new { success = 1, requestid = id };
                case "/External.ashx/NewRequestItem":
                    Execute("INSERT INTO RequestItem VALUES ($id, $type, $start, $bank, $line, $field, $step, $values)",
                        Parameters(args, "requestid", "$id", "type", "$type", "start", "$start", "bank", "$bank", "line", "$line", "field", "$field", "step", "$step", "newvalues", "$values"));
                    return new { success = 1 };
                case "/External.ashx/UpdateRequestProgress":
                    Execute("UPDATE Request SET status = $status, statusName = $name WHERE requestId = $id", Parameters(args, "requestid", "$id", "status", "$status", "statusname", "$name"));
                    return new { success = 1 };
                default:
                    throw new FileNotFoundException("No such request: " + request.Url.AbsolutePath);
            }
        }

        /// <summary>
        /// Site and channel numbers of a "site_channel.dat" name; null for other names.
        /// </summary>
        private static int[] Stream(string path)
        {
            string[] parts = Path.GetFileNameWithoutExtension(path).Split('_');
            int site, channel;
            return parts.Length == 2 && int.TryParse(parts[0], out site) && int.TryParse(parts[1], out channel) ? new[] { site, channel } : null;
        }

        private string DatFile(string streamId)
        {
            int[] wanted = Stream(streamId + ".dat");
            string file = Directory.GetFiles(datFolder, "*.dat").FirstOrDefault(f => wanted != null && (Stream(f) ?? new int[0]).SequenceEqual(wanted));
            if (file == null)
            {
                throw new FileNotFoundException("No data for stream " + streamId);
            }
            return file;
        }

        private static long Milliseconds(DateTime time)
        {
            return (long)(time - Epoch).TotalMilliseconds;
        }

        private static Dictionary<string, object> Parameters(System.Collections.Specialized.NameValueCollection args, params string[] pairs)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                parameters[pairs[i + 1]] = (object)args[pairs[i]] ?? DBNull.Value;
            }
            return parameters;
        }

        private object Execute(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                SqliteCommand command = new SqliteCommand(sql, connection);
                foreach (KeyValuePair<string, object> parameter in parameters ?? new Dictionary<string, object>())
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
                return command.ExecuteScalar();
            }
        }

        private List<Dictionary<string, object>> Query(string sql, Dictionary<string, object> parameters)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                SqliteCommand command = new SqliteCommand(sql, connection);
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }
    }
}
