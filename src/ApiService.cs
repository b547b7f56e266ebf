using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace WelteRa
{
    // Service to communicate with the bike API
    public class ApiService
    {
        // SYN_API_URL, read once, points the add-in at another server
        static readonly string API_URL = Environment.GetEnvironmentVariable("SYN_API_URL") ?? "https://api.bikelink.example";
        /// <summary>
        /// One client is shared by every instance and call; per-request headers go on each message
        /// so the shared client's defaults stay untouched.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        // identifies this tool to the API
        static readonly ProductInfoHeaderValue userAgent = new ProductInfoHeaderValue("cadLinkSolidworks", LinkageSyncSwAddIn.Version);

        /// <summary>
        /// Empty until an otp exchange succeeds; IsMissingAuth tests this and the token readers
        /// below throw while it is empty.
        /// </summary>
        string accessToken = "";

        // the bike this sync token is linked to, from its record claim. Null when offline or the token names no record.
        public string RecordId { get; private set; }

        public bool IsMissingAuth()
        {
            return accessToken.Length == 0;
        }

        /// <summary>
        /// Throws when no token is held, so callers check IsMissingAuth first. Only the expiry is
        /// read; the signature is not validated.
        /// </summary>
        public bool IsTokenExpired()
        {
            var handler = new JwtSecurityTokenHandler();
            var jwtToken = handler.ReadJwtToken(accessToken);
            return jwtToken.ValidTo < DateTime.UtcNow;
        }

        public string GetTokenExpiry()
        {
            var handler = new JwtSecurityTokenHandler();
            var jwtToken = handler.ReadJwtToken(accessToken);
            // ValidTo is in UTC, so it is compared with UtcNow and only converted to local time
            // for display.
            return jwtToken.ValidTo < DateTime.UtcNow ? "Expired" : jwtToken.ValidTo.ToLocalTime().ToString();
        }

        // Every call carries the User-Agent, and the bearer token when useAuth is true.
        HttpRequestMessage CreateRequest(HttpMethod method, string endpoint, bool useAuth)
        {
            // TLS 1.2 is disabled by default on .NET Framework
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Endpoint must start with a slash, e.g. "/cadsync/sync-init" appended to the base
            // address.
            var request = new HttpRequestMessage(method, API_URL + endpoint);
            request.Headers.UserAgent.Add(userAgent);
            if (useAuth)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return request;
        }

        // GET an endpoint (sends the Authorization header when useAuth is true).
        private async Task<string> QueryEndpoint(string endpoint, bool useAuth = false)
        {
            using (var request = CreateRequest(HttpMethod.Get, endpoint, useAuth))
            using (var response = await client.SendAsync(request))
            {
                // Non-success statuses throw here, which the public callers turn into a null
                // result.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        // Exchanges a one-time passcode for a sync token. Returns the bike's name (null when the code
        // is rejected) and keeps the token for all later calls.
        public async Task<string> GetAccessToken(string otp)
        {
            try
            {
                // The otp is escaped so characters such as '&' or '+' cannot alter the query
                // string.
                var response = JsonConvert.DeserializeObject<TokenResponse>(
                    await QueryEndpoint("/cadsync/access?otp=" + Uri.EscapeDataString(otp)));
                // On a rejected code the exception skips these assignments, so any earlier token
                // and RecordId stay in place.
                accessToken = response.accessToken;
                // A token that cannot be parsed still counts as linked; only RecordId becomes
                // null.
                RecordId = ReadRecordClaim(accessToken);
                SyncLog.Write(RecordId != null ? "linked record " + RecordId : "linked, but the sync token names no record");
                return response.bikeName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // the "record" claim of the sync token — which bike this otp linked; null when absent
        static string ReadRecordClaim(string token)
        {
            try
            {
                var recordClaim = new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.FirstOrDefault(claim => claim.Type == "record");
                // A claim that is present but blank is treated the same as a missing one.
                return string.IsNullOrWhiteSpace(recordClaim?.Value) ? null : recordClaim.Value;
            }
            catch (Exception ex)
            {
                SyncLog.Write("Could not read the sync token's record (" + ex.GetType().Name + ")");
                return null;
            }
        }

        // Forwards a diagnostics snapshot to the API (POST /cadsync/diagnostics, Authorization header
        // when this session holds a token). Returns the HTTP status code.
        public async Task<System.Net.HttpStatusCode> PostDiagnostics(string json)
        {
            // Diagnostics are sent even without a token, just without the Authorization header;
            // unlike the queries, failures here throw to the caller.
            using (var request = CreateRequest(HttpMethod.Post, "/cadsync/diagnostics", !IsMissingAuth()))
            {
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                // ConfigureAwait(false) lets the continuation run off the caller's context, so
                // callers must not touch UI state after it without switching back.
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    return response.StatusCode;
            }
        }

        // Fetches the bike this sync token is linked to (GET /cadsync/sync-init, Authorization header).
        // Returns null when offline or the request is rejected. keepBaseline asks for
        // /cadsync/sync-init?baseline=keep.
        public async Task<Bike> QueryBike(bool keepBaseline = false)
        {
            try
            {
                var url = keepBaseline ? "/cadsync/sync-init?baseline=keep" : "/cadsync/sync-init";
                // A rejected request, an expired token or malformed JSON all end in the same null
                // result.
                return JsonConvert.DeserializeObject<Bike>(await QueryEndpoint(url, useAuth: true));
            }
            catch
            {
                return null;
            }
        }

        // Fetches what changed since this bike's last sync (GET /cadsync/sync-update).
        // Returns null when offline or the request is rejected.
        public async Task<BikeChanges> QueryChanges()
        {
            try
            {
                return JsonConvert.DeserializeObject<BikeChanges>(
                    await QueryEndpoint("/cadsync/sync-update", useAuth: true));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Response of the access endpoint
        public class TokenResponse
        {
            public string accessToken;
            public string bikeName;
        }
    }

    // Points that changed since the last sync, as named points and as geometry values.
    public class BikeChanges
    {
        /// <summary>
        /// Either array may be absent in the response and then stays null.
        /// </summary>
        public PointChange[] points;
        public GeoChange[] geometry;

        public class PointChange
        {
            public string key;
            /// <summary>
            /// A single coordinate, keyed by one of the point names such as "syn_p3_x".
            /// </summary>
            public float value;
        }

        public class GeoChange
        {
            public string key;
            /// <summary>
            /// One value per geometry size, in the same order as Geometry.name.
            /// </summary>
            public float[] values;
        }
    }
}
