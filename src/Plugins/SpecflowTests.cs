/*
 * Test helper that logs in once against a kernel web API and sends authenticated GET requests. The
 * first construction reads appsettings.json from the current directory, posts the configured
 * credentials to the login endpoint and stores the URL and bearer token in static properties
 * shared by all instances. The static request methods take the URL and token as arguments and turn
 * the response status into a deserialized value, a default or an exception.
 */
using Kernel.Core.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.IO;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Kernel.Plugins
{
    public class SpecflowTests
    {
        /// <summary>
        /// Also serves as the logged-in flag: once it is set, later constructions skip both
        /// configuration and login.
        /// </summary>
        static IConfiguration _configuration;
        static readonly object _loginLock = new object();
        public static string KernelWebAPIUrl { get; set; }
        public static string LoginToken { get; set; }

        public SpecflowTests()
        {
            // Only the first construction logs in; if that login fails, LoginToken stays null for
            // all later tests. A concurrent construction waits for that login.
            lock (_loginLock)
            if (_configuration == null)
            {
                // The file is required, so if appsettings.json is missing this throws before
                // _configuration is assigned, and the next construction tries again.
                _configuration = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory())
                    .AddJsonFile("appsettings.json", false, true).Build();

                // UserName falls back to "admin" when the key is absent.
                LoginModel loginModel = new()
                {
                    UserName = _configuration.GetValue("UserName", "admin"),
                    Password = _configuration.GetValue("Password", "")
                };
                KernelWebAPIUrl = _configuration.GetValue<string>("Kernel Url", "");

                // Timeout.Infinite disables the client timeout, so an unreachable server can block the
                // test indefinitely.
                var client = new RestClient(KernelWebAPIUrl ?? "") { Timeout = Timeout.Infinite };
                var request = new RestRequest("api/Authenticate/login", Method.POST);
                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", System.Text.Json.JsonSerializer.Serialize(loginModel), ParameterType.RequestBody);
                // Newtonsoft reads the login reply; a reply that yields no object leaves
                // LoginToken null.
                var loginToken = JsonConvert.DeserializeObject<LoginToken>(client.Execute(request).Content);
                LoginToken = loginToken?.Token;
            }
        }

        public static T GetRequestWithHeaders<T>(string url, string loginToken, string resource, out HttpStatusCode statusCode, params SpecflowTestsParam[] parameters)
        {
            var request = new RestRequest(resource, Method.GET);
            foreach (var param in parameters)
            {
                // Each parameter becomes a header, and a null Value throws at ToString.
                request.AddHeader(param.Name, param.Value.ToString());
            }

            return RequestExecute<T>(request, url, loginToken, out statusCode);
        }

        public static T GetRequestWithParameters<T>(string url, string loginToken, string resource, out HttpStatusCode statusCode, params SpecflowTestsParam[] parameters)
        {
            var request = new RestRequest(resource, Method.GET);
            foreach (var param in parameters)
            {
                request.AddParameter(param.Name, param.Value.ToString());
            }

            return RequestExecute<T>(request, url, loginToken, out statusCode);
        }

        private static T RequestExecute<T>(RestRequest request, string url, string loginToken, out HttpStatusCode statusCode)
        {
            // Callers see BadRequest when no token is given, because no request is sent in that
            // case.
            statusCode = HttpStatusCode.BadRequest;
            if (string.IsNullOrEmpty(loginToken) == false)
            {
                var client = new RestClient(url ?? "") { Timeout = Timeout.Infinite };
                request.AddHeader("Authorization", "Bearer " + loginToken);
                var response = client.Execute(request);
                statusCode = response.StatusCode;

                if (statusCode == HttpStatusCode.OK)
                {
                    // System.Text.Json matches property names case-sensitively by default, so the
                    // JSON names must match the properties of T exactly.
                    return System.Text.Json.JsonSerializer.Deserialize<T>(response.Content);
                }
                else if (statusCode == HttpStatusCode.NotFound)
                {
                    // A 404 yields default rather than an exception, for example null for a
                    // reference type.
                    return default;
                }
                else
                {
                    // Any other status, including other 2xx codes, throws with the response body
                    // in the message.
                    throw new Exception($"Error in RequestExecute. Result: {statusCode}. Content: {response.Content}");
                }
            }

            return default;
        }
    }
}
