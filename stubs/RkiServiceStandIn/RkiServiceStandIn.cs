// Stand-in for the remote key injection web service (an outside server, not rebuilt): an HttpListener on 127.0.0.1 that holds the RKI conversation from what it receives and what it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace RkiServiceStandIn
{
    public class RkiServiceStandIn : IDisposable
    {
        /// <summary>
        /// What the service hands the reader: its two certificates (hex), the key material (hex)
        /// and the number of keys.
        /// </summary>
        public string ECert = "";
        public string SCert = "";
        public string SKT = "";
        public string EKS = "";
        public int NumKeys = 1;

        /// <summary>
        /// A stage (PEDI, PEDK or PEDV) the service refuses, or null.
        /// </summary>
        public string FailStage;

        /// <summary>
        /// The HTTP status that refuses FailStage: 200 refuses it in an RStream, any other status
        /// fails the post itself.
        /// </summary>
        public int FailStatus = 200;

        /// <summary>
        /// The stages received, in order, with the elements of each request.
        /// </summary>
        public readonly List<Dictionary<string, string>> Requests = new List<Dictionary<string, string>>();

        public readonly int Port;
        readonly HttpListener listener = new HttpListener();
        string issuedToken;
        string nonceH;

        public RkiServiceStandIn(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener.Prefixes.Add(Url);
            listener.Start();
            Thread serve = new Thread(serveLoop);
            serve.IsBackground = true;
            serve.Start();
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: RkiServiceStandIn.exe PORT [--ecert HEX] [--scert HEX] [--skt HEX] [--eks HEX] [--keys N] [--fail STAGE]");
                return;
            }
            RkiServiceStandIn service = new RkiServiceStandIn(int.Parse(args[0]));
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--ecert": service.ECert = args[i + 1]; break;
                    case "--scert": service.SCert = args[i + 1]; break;
                    case "--skt": service.SKT = args[i + 1]; break;
                    case "--eks": service.EKS = args[i + 1]; break;
                    case "--keys": service.NumKeys = int.Parse(args[i + 1]); break;
                    case "--fail": service.FailStage = args[i + 1]; break;
                }
            }
            Console.WriteLine("RKI service stand-in at " + service.Url + " (discovery " + service.Url + "discovery, RKI " + service.Url + "rki)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        void serveLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                int status = 200;
                string answer;
                lock (Requests)
                {
                    answer = answerRequest(context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body, ref status);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// /discovery names the token endpoint; /token issues a token for client credentials
        /// (JSON) or opens a session for a token and key (XML); /rki answers the stages of the key
        /// injection, once a token was issued only to requests that carry it.
        /// </summary>
        string answerRequest(string path, string authorization, string body, ref int status)
        {
            switch (path)
            {
                case "/discovery":
                    return "{\"token_endpoint\":\"" + Url + "token\"}";
                case "/token":
                    if (body.StartsWith("<"))
                    {
                        issuedToken = "SESSION" + hash(body).Substring(0, 32);
                        return "<authenticatedSession><token>" + issuedToken + "</token></authenticatedSession>";
                    }
                    issuedToken = "TOKEN" + hash(body).Substring(0, 32);
                    return "{\"access_token\":\"" + issuedToken + "\",\"token_type\":\"bearer\"}";
                case "/rki":
                    if (issuedToken != null && (authorization == null || !authorization.EndsWith(issuedToken)))
                    {
                        status = 401;
                        return "not authorised";
                    }
                    return stage(XDocument.Parse(body).Descendants("Transaction").Single(), ref status);
                default:
                    status = 404;
                    return "no such service";
            }
        }

        string stage(XElement transaction, ref int status)
        {
            Dictionary<string, string> request = transaction.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            Requests.Add(request);
            string name = request.ContainsKey("Stage") ? request["Stage"] : "";
            if (name == FailStage && FailStatus != 200)
            {
                status = FailStatus;
                return "";
            }
            if (name == FailStage || (request.ContainsKey("TranCode") && request["TranCode"] == "RKIFAIL"))
            {
                return rStream("<CmdStatus>RKIFAIL</CmdStatus><Stage>" + name + "</Stage><TextResponse>Refused by the service</TextResponse>");
            }
            switch (name)
            {
                case "PEDI":
                    nonceH = hash(request["CSK_Cert"] + request["SN"]).Substring(0, 16);
                    return rStream("<CmdStatus>OK</CmdStatus><E_Cert>" + ECert + "</E_Cert><S_Cert>" + SCert + "</S_Cert><NonceH>" + nonceH + "</NonceH>");
                case "PEDK":
                    string sign2 = hash(request["Sign1"] + request["NonceD"]).Substring(0, 32);
                    return rStream("<CmdStatus>OK</CmdStatus><Sign2>" + sign2 + "</Sign2><SKT>" + SKT + "</SKT><EKS>" + EKS + "</EKS><NonceH>" + nonceH + "</NonceH><NumKeys>" + NumKeys + "</NumKeys>");
                case "PEDV":
                    return rStream("<CmdStatus>OK</CmdStatus><TextResponse>Keys verified: " + request["KVS"] + "</TextResponse>");
                default:
                    return rStream("<CmdStatus>RKIFAIL</CmdStatus><Stage>" + name + "</Stage><TextResponse>Unknown stage</TextResponse>");
            }
        }

        static string rStream(string content)
        {
            return "<RStream><CmdResponse><ResponseOrigin>TWS</ResponseOrigin>" + content + "</CmdResponse></RStream>";
        }

        static string hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }
    }
}
