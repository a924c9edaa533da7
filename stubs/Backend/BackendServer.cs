// STAND-IN for the SolneNix-Site backend: the POS API (PosRequestTransaction, PosUpdateTerminalStatus,
// PosGetTransaction, PosUpdateStatus), the log receiver, the IP query, the update check and the
// installer download, plus the operator's side of the site (add, cancel and list jobs).
// A small HTTP server on 127.0.0.1 that computes every answer from what it was sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolneNixBackend
{
    public class BackendOptions
    {
        public int Port = 8080;
        public string Key = "";
        public int MinVersion = 0;
        public int NewestVersion = 0;
        public int Required = 1;
        public int AutoDownload = 0;
        public int AutoInstall = 0;
        public string InstallerFile = null;
    }

    public class BackendServer
    {
        private static readonly string[] ReportedFields = { "terminal_status", "terminal_transaction_id", "payee_receipt", "payer_receipt", "card_type",
            "timestamp", "payment_creation_time", "terminal_version", "refund_terminal_transaction_id", "refund_payee_receipt", "refund_payer_receipt" };

        private readonly BackendOptions options;
        private readonly List<JObject> jobs = new List<JObject>();
        private TcpListener listener;

        public readonly JObject Terminals = new JObject();
        public readonly List<string> LogEntries = new List<string>();

        public BackendServer(BackendOptions options)
        {
            this.options = options;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, options.Port);
            listener.Start();
            new Thread(acceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => serve(client));
            }
        }

        private void serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string[] requestLine = readLine(stream).Split(' ');
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while ((line = readLine(stream)).Length > 0)
                    {
                        int colon = line.IndexOf(':');
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    if (headers.ContainsKey("Expect"))
                    {
                        byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        stream.Write(proceed, 0, proceed.Length);
                    }
                    byte[] body = new byte[headers.ContainsKey("Content-Length") ? int.Parse(headers["Content-Length"]) : 0];
                    for (int read = 0; read < body.Length;)
                    {
                        read += stream.Read(body, read, body.Length - read);
                    }

                    string[] target = requestLine[1].Split(new[] { '?' }, 2);
                    IPAddress caller = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                    Response response = handle(requestLine[0], target[0], target.Length > 1 ? target[1] : "", Encoding.UTF8.GetString(body), caller);

                    string head = "HTTP/1.1 " + response.Status + " " + ((HttpStatusCode)response.Status) + "\r\nContent-Type: " + response.ContentType
                        + "\r\nContent-Length: " + response.Body.Length + "\r\nConnection: close\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(response.Body, 0, response.Body.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Request failed: " + e.Message);
                }
            }
        }

        private static string readLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        private class Response
        {
            public int Status = 200;
            public string ContentType = "application/json";
            public byte[] Body;

            public Response(int status, string text)
            {
                Status = status;
                Body = Encoding.UTF8.GetBytes(text);
            }
        }

        private Response handle(string method, string path, string query, string body, IPAddress caller)
        {
            lock (jobs)
            {
                if (path.EndsWith("/api/") || path.EndsWith("/api"))
                {
                    return api(JObject.Parse(body));
                }
                if (path.EndsWith("receiveLog.php"))
                {
                    string entry = (string)JObject.Parse(body)["loki"];
                    lock (LogEntries)
                    {
                        LogEntries.Add(entry);
                    }
                    Console.WriteLine("LOG " + entry.Trim());
                    return new Response(200, "{}");
                }
                if (path.EndsWith("ip_query.php"))
                {
                    return new Response(200, caller.ToString()) { ContentType = "text/plain" };
                }
                if (path.EndsWith("check_update.php"))
                {
                    int version = int.Parse(query.Split('&').First(p => p.StartsWith("version=")).Substring(8));
                    if (version >= options.NewestVersion)
                    {
                        return new Response(200, "{}");
                    }
                    JObject update = upgradeInfo();
                    update["auto_install"] = options.AutoInstall;
                    return new Response(426, update.ToString());
                }
                if (path.EndsWith("SolneNixUpd.exe"))
                {
                    byte[] installer = options.InstallerFile != null ? File.ReadAllBytes(options.InstallerFile)
                        : Encoding.ASCII.GetBytes("SolneNix installer stand-in, version " + options.NewestVersion);
                    return new Response(200, "") { ContentType = "application/octet-stream", Body = installer };
                }
                if (path == "/jobs" && method == "GET")
                {
                    return new Response(200, new JObject { ["jobs"] = new JArray(jobs), ["terminals"] = Terminals }.ToString());
                }
                if (path == "/jobs" && method == "POST")
                {
                    return new Response(200, AddJob(JObject.Parse(body)).ToString());
                }
                if (path == "/jobs/cancel" && method == "POST")
                {
                    JObject job = Cancel(int.Parse(query.Substring(query.IndexOf('=') + 1)));
                    return job == null ? new Response(404, "{\"error\": \"no such job\"}") : new Response(200, job.ToString());
                }
                return new Response(404, "{\"error\": \"not found\"}");
            }
        }

        // The operator's side: {"terminal", "amount"} adds a purchase, {"refund_of": id} a refund of a paid purchase
        // (for the purchase's terminal, unless "terminal" names another)
        public JObject AddJob(JObject request)
        {
            lock (jobs)
            {
                JObject job = new JObject
                {
                    ["card_payment_id"] = jobs.Count + 1,
                    ["terminal"] = request["terminal"],
                    ["amount"] = request["amount"],
                    ["operation"] = "transaction",
                    ["received"] = false,
                    ["card_payment_status"] = 0,
                    ["cancelled"] = false,
                    ["reported_terminal_statuses"] = new JArray()
                };
                if (request["refund_of"] != null)
                {
                    JObject original = findJob((int)request["refund_of"]);
                    job["terminal"] = request["terminal"] ?? original["terminal"];
                    job["amount"] = request["amount"] ?? original["amount"];
                    job["operation"] = "refund";
                    job["transaction_id"] = original["terminal_transaction_id"];
                    job["payment_timestamp"] = paymentTime((string)original["timestamp"]).ToString("yyyy-MM-dd HH:mm:ss");
                }
                jobs.Add(job);
                return job;
            }
        }

        // The operator's cancel: the job's card_payment_status becomes 2 and stays so
        public JObject Cancel(int id)
        {
            lock (jobs)
            {
                JObject job = findJob(id);
                if (job != null)
                {
                    job["card_payment_status"] = 2;
                    job["cancelled"] = true;
                }
                return job;
            }
        }

        // The time a terminal reported: yyMMddHHmmss (Verifone) or ISO 8601 (Baxi)
        private static DateTime paymentTime(string reported)
        {
            DateTime time;
            if (reported != null && DateTime.TryParseExact(reported, new[] { "yyMMddHHmmss", "s" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                return time;
            }
            return DateTime.Now;
        }

        public JObject[] Jobs()
        {
            lock (jobs)
            {
                return jobs.Select(j => (JObject)j.DeepClone()).ToArray();
            }
        }

        private JObject findJob(int id)
        {
            return jobs.FirstOrDefault(j => (int)j["card_payment_id"] == id);
        }

        private JObject upgradeInfo()
        {
            return new JObject
            {
                ["url"] = "http://127.0.0.1:" + Port + "/SolneNixUpd.exe",
                ["required"] = options.Required,
                ["auto_download"] = options.AutoDownload
            };
        }

        private Response api(JObject request)
        {
            JObject args = (JObject)request["args"];
            string cmd = (string)request["cmd"];
            Console.WriteLine("API " + cmd + " " + args.ToString(Formatting.None));

            if ((string)request["token"] != options.Key)
            {
                return new Response(403, "{\"error\": \"invalid token\"}");
            }
            if ((int?)args.SelectToken("terminal_info.controller_version") < options.MinVersion)
            {
                return new Response(426, upgradeInfo().ToString());
            }

            if (cmd == "PosRequestTransaction")
            {
                string terminal = (string)args["terminal"];
                JObject job = jobs.FirstOrDefault(j => !(bool)j["received"] && !(bool)j["cancelled"]
                    && (j["terminal"].Type == JTokenType.Null || (string)j["terminal"] == terminal));
                if (job == null)
                {
                    return new Response(200, "[]");
                }
                JObject answer = new JObject { ["card_payment_id"] = job["card_payment_id"], ["amount"] = job["amount"], ["operation"] = job["operation"] };
                if ((string)job["operation"] == "refund")
                {
                    answer["transaction_id"] = job["transaction_id"];
                    answer["payment_timestamp"] = job["payment_timestamp"];
                }
                return new Response(200, answer.ToString());
            }
            if (cmd == "PosUpdateTerminalStatus")
            {
                JObject job = findJob((int)args["card_payment_id"]);
                if (job == null)
                {
                    return new Response(404, "{\"error\": \"no such job\"}");
                }
                foreach (string field in ReportedFields)
                {
                    if (args[field] != null && args[field].Type != JTokenType.Null)
                    {
                        job[field] = args[field];
                    }
                }
                int terminalStatus = (int)args["terminal_status"];
                ((JArray)job["reported_terminal_statuses"]).Add(terminalStatus);
                if (terminalStatus == 101 || terminalStatus == 103)
                {
                    job["received"] = true;
                }
                if (!(bool)job["cancelled"])
                {
                    job["card_payment_status"] = args["status"];
                }
                return new Response(200, "{}");
            }
            if (cmd == "PosGetTransaction")
            {
                JObject job = findJob((int)args["card_payment_id"]);
                if (job == null)
                {
                    return new Response(404, "{\"error\": \"no such job\"}");
                }
                return new Response(200, new JObject { ["database_id"] = job["card_payment_id"], ["card_payment_status"] = job["card_payment_status"],
                    ["terminal_status"] = job["terminal_status"] ?? 0 }.ToString());
            }
            if (cmd == "PosUpdateStatus")
            {
                Terminals[(string)args["terminal"] ?? ""] = new JObject
                {
                    ["terminal_connected"] = args["terminal_connected"],
                    ["printer_connected"] = args["printer_connected"],
                    ["time"] = DateTime.Now.ToString("s")
                };
                return new Response(200, "{}");
            }
            return new Response(400, "{\"error\": \"unknown command\"}");
        }
    }
}
