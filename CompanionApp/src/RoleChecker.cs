/*
 * Talks to the classroom service at SharedConstants.ServiceUrl with JSON over HTTP. SignIn learns
 * the signed-in user's role and tenant, and GetUserGuid fetches the role guid that a connect
 * request hands on to the game. Any failure (no answer, a failing status, unreadable JSON) is
 * logged and gives null; nothing is thrown.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CompanionApp
{
    public class RoleChecker
    {
        public enum Role
        {
            Unknown,
            Student,
            Teacher,
        }

        public class RequestBody
        {
            public RequestBody(string identityToken, string accessToken, string endpoint)
            {
                IdentityToken = identityToken;
                AccessToken = accessToken;
                Endpoint = endpoint;
            }

            [JsonProperty("identityToken")]
            public string IdentityToken { get; }
            [JsonProperty("accessToken")]
            public string AccessToken { get; }
            [JsonProperty("endpoint")]
            public string Endpoint { get; }
        }

        public class SignInResult
        {
            [JsonProperty("role")]
            public Role UserRole { get; set; }
            [JsonProperty("tenantId")]
            public string TenantId { get; set; } = "";
        }

        public class UserGuidResult
        {
            /// <summary>
            /// The service's answer as received.
            /// </summary>
            public string RequestJson { get; set; }
        }

        public async Task<SignInResult> SignIn(RequestBody body)
        {
            string answer = await Post("/signin", body, TimeSpan.FromSeconds(30));
            try
            {
                return answer == null ? null : JsonConvert.DeserializeObject<SignInResult>(answer);
            }
            catch (JsonException e)
            {
                CompanionApp.Get().Platform.DebugLog("Sign-in answer unreadable: " + e.Message);
                return null;
            }
        }

        public async Task<UserGuidResult> GetUserGuid(RequestBody body)
        {
            string answer = await Post("/userguid", body, TimeSpan.FromSeconds(30));
            return answer == null ? null : new UserGuidResult() { RequestJson = answer };
        }

        /// <summary>
        /// Posts the body as JSON to the service path and gives the answer's text, or null.
        /// </summary>
        internal static async Task<string> Post(string path, object body, TimeSpan timeout)
        {
            try
            {
                using (HttpClient client = CompanionApp.Get().CreateHttpClient())
                {
                    client.Timeout = timeout;
                    var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await client.PostAsync(SharedConstants.ServiceUrl + path, content).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            CompanionApp.Get().Platform.DebugLog("Service " + path + " answered " + (int)response.StatusCode);
                            return null;
                        }
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                CompanionApp.Get().Platform.DebugLog("Service " + path + " failed: " + e.Message);
                return null;
            }
        }
    }
}
