// Stand-in for the bike API and the update host, which can't be had here: a small working server on 127.0.0.1.
// Bikes come from a JSON data file read at every request, so editing the file changes the bike. Each bike gets a
// fresh one-time passcode at start; a passcode buys a signed, expiring token naming the bike's record.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;

namespace SolidWorks.StandIn.Server
{
    public sealed class BikeServer
    {
        // the geometry values the add-in syncs, under their syn_ names
        static readonly string[] SyncedGeometry = { "reach", "hta", "htl", "forkLength", "offset", "lowerHeadset", "sta_eff",
            "sta_act", "stl", "nsh", "insertion", "cs", "bbDrop", "bbOffset", "upperHeadset", "stemLength", "stemSpacers",
            "stemStack", "barHeight", "cogX", "cogY" };

        readonly HttpListener listener = new HttpListener();
        readonly string dataPath;
        readonly string manifestPath;
        readonly TimeSpan tokenLifetime;
        readonly SymmetricSecurityKey key = new SymmetricSecurityKey(RandomBytes(32));
        readonly Dictionary<string, string> passcodes = new Dictionary<string, string>();
        readonly Dictionary<string, JObject> baselines = new Dictionary<string, JObject>();
        readonly object gate = new object();

        public BikeServer(int port, string dataPath, string manifestPath, TimeSpan tokenLifetime)
        {
            this.dataPath = dataPath;
            this.manifestPath = manifestPath;
            this.tokenLifetime = tokenLifetime;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            foreach (JObject entry in Bikes())
                passcodes[(string)entry["record"]] = BitConverter.ToUInt32(RandomBytes(4), 0).ToString("D10").Substring(2);
        }

        /// The unused one-time passcode of each record.
        public IReadOnlyDictionary<string, string> Passcodes { get { lock (gate) return new Dictionary<string, string>(passcodes); } }
        public readonly List<string> DiagnosticsReports = new List<string>();
        public event Action<string> Log;

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: BikeServer.exe PORT BIKES.json [UPDATE-MANIFEST.json] [TOKEN-MINUTES]");
                return;
            }
            var server = new BikeServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null,
                TimeSpan.FromMinutes(args.Length > 3 ? double.Parse(args[3]) : 480));
            server.Log += Console.WriteLine;
            server.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            foreach (var passcode in server.Passcodes) Console.WriteLine("record " + passcode.Key + ": one-time passcode " + passcode.Value);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Answer(HttpListenerContext context)
        {
            int status;
            string body = "";
            try
            {
                lock (gate) status = Route(context.Request, ref body);
            }
            catch (Exception ex)
            {
                status = 500;
                body = ex.Message;
            }
            Log?.Invoke(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery.Split('?')[0] + " -> " + status);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        int Route(HttpListenerRequest request, ref string body)
        {
            string path = request.Url.AbsolutePath;
            if (path == "/cad-plugins/update-info.json" && manifestPath != null)
            {
                body = File.ReadAllText(manifestPath);
                return 200;
            }
            if (path == "/cadsync/diagnostics" && request.HttpMethod == "POST")
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                DiagnosticsReports.Add(body);
                Log?.Invoke("diagnostics report: " + body);
                body = "";
                return 202;
            }
            if (path == "/cadsync/access")
            {
                string otp = request.QueryString["otp"] ?? "";
                string record = passcodes.FirstOrDefault(entry => entry.Value == otp).Key;
                if (otp.Length == 0 || record == null) return 403;
                passcodes.Remove(record);
                JObject bike = Bike(record);
                body = new JObject { ["accessToken"] = IssueToken(record), ["bikeName"] = $"{bike["brand"]} {bike["modelName"]} {bike["modelYear"]}" }.ToString();
                return 200;
            }
            if (path != "/cadsync/sync-init" && path != "/cadsync/sync-update") return 404;

            string linked = ReadToken(request.Headers["Authorization"]);
            JObject current = linked == null ? null : Bike(linked);
            if (current == null) return 401;
            if (path == "/cadsync/sync-init")
            {
                if (request.QueryString["baseline"] != "keep") baselines[linked] = current;
                body = current.ToString();
                return 200;
            }
            baselines.TryGetValue(linked, out JObject baseline);
            baselines[linked] = current;
            body = Changes(baseline, current).ToString();
            return 200;
        }

        // what changed since the baseline: the points' coordinates one by one, the geometry a whole array at a time
        static JObject Changes(JObject baseline, JObject current)
        {
            var points = new JArray();
            var pointRows = (JArray)current["points"];
            for (int i = 0; i < pointRows.Count; i++)
                for (int axis = 0; axis < 2; axis++)
                    if (baseline == null || !JToken.DeepEquals(baseline["points"]?[i]?[axis], pointRows[i][axis]))
                        points.Add(new JObject { ["key"] = $"syn_p{i}_{(axis == 0 ? "x" : "y")}", ["value"] = pointRows[i][axis] });
            var geometry = new JArray();
            foreach (string name in SyncedGeometry)
                if (baseline == null || !JToken.DeepEquals(baseline["geometry"]?[name], current["geometry"][name]))
                    geometry.Add(new JObject { ["key"] = "syn_" + name, ["values"] = current["geometry"][name] });
            return new JObject { ["points"] = points, ["geometry"] = geometry };
        }

        string IssueToken(string record)
        {
            var token = new JwtSecurityToken(claims: new[] { new Claim("record", record) }, notBefore: DateTime.UtcNow,
                expires: DateTime.UtcNow + tokenLifetime, signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        // the record a valid bearer token names; null for a missing, bad or expired one
        string ReadToken(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ")) return null;
            try
            {
                var principal = new JwtSecurityTokenHandler().ValidateToken(authorization.Substring(7), new TokenValidationParameters
                {
                    IssuerSigningKey = key,
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ClockSkew = TimeSpan.Zero
                }, out SecurityToken _);
                return principal.FindFirst("record")?.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        IEnumerable<JObject> Bikes() => ((JArray)JObject.Parse(File.ReadAllText(dataPath))["bikes"]).Cast<JObject>();

        JObject Bike(string record) => (JObject)Bikes().FirstOrDefault(entry => (string)entry["record"] == record)?["bike"];

        static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }
    }
}
