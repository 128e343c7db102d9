/*
 * Tests the back end over real HTTP. It covers registration and login that return a JWT, plugin
 * administration through api/Plugins, and plugin web services that answer signed-in users with
 * nombre taken from the query or a header. It also covers persistence of users and plugins across
 * a restart, and the SpecflowTests helper signing in from an appsettings.json file. Static helpers
 * build clients with an optional bearer token and register or log in a user. Blocking on Result
 * keeps each test linear.
 */
using Kernel.Core.Security;
using Kernel.Plugins;
using Microsoft.IdentityModel.JsonWebTokens;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Xunit;

namespace Kernel.Tests
{
    public class WebAPITests
    {
        /// <summary>
        /// Each test registers this user on its own new host, so only a second registration within
        /// the same host is a duplicate.
        /// </summary>
        internal static readonly LoginModel Ana = new LoginModel { UserName = "ana", Password = "Secreta1!" };

        internal static HttpClient Client(KernelHost host, string token = null)
        {
            var client = new HttpClient { BaseAddress = new Uri(host.Url) };
            // A client without a token stays anonymous and is used for the 401 checks.
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        internal static LoginToken Login(KernelHost host, LoginModel loginModel)
        {
            using var client = Client(host);
            // EnsureSuccessStatusCode makes a rejected login throw here instead of returning a
            // token.
            return client.PostAsJsonAsync("api/Authenticate/login", loginModel).Result.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginToken>().Result;
        }

        internal static LoginToken Register(KernelHost host, LoginModel loginModel)
        {
            using var client = Client(host);
            // Registration returns no token, so a login follows to get one.
            client.PostAsJsonAsync("api/Authenticate/register", loginModel).Result.EnsureSuccessStatusCode();
            return Login(host, loginModel);
        }

        private static HttpResponseMessage Post(HttpClient client, string uri, object body) => client.PostAsJsonAsync(uri, body).Result;

        [Fact]
        public void AUserRegistersAndLogsInForAJwt()
        {
            using var host = new KernelHost();
            var loginToken = Register(host, Ana);
            Assert.Equal("ana", loginToken.UserName);
            // The JWT's NameIdentifier claim equals the Guid returned alongside it, which is the
            // value TokensManager looks tokens up by.
            Assert.Equal(loginToken.Guid, new JsonWebToken(loginToken.Token).Claims.Single(x => x.Type == ClaimTypes.NameIdentifier).Value);

            using var client = Client(host);
            // A wrong password and an unknown user both get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Post(client, "api/Authenticate/login", new LoginModel { UserName = "ana", Password = "Otra1!" }).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Post(client, "api/Authenticate/login", new LoginModel { UserName = "luis", Password = "Secreta1!" }).StatusCode);
            var again = Post(client, "api/Authenticate/register", Ana);
            // Registering ana a second time gets 400, with the DuplicateUserName error code in the
            // body.
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Contains("DuplicateUserName", again.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void PluginServicesAreAdministeredAndServedToSignedInUsers()
        {
            using var host = new KernelHost();
            using var client = Client(host, Register(host, Ana).Token);
            // Install is posted as a JSON array of manifest paths, and its report comes back as
            // the body.
            Assert.Contains("InstallPlugin para ExamplePlugin.ExampleModule", Post(client, "api/Plugins/install", new[] { host.CopyExamplePlugin() }).Content.ReadAsStringAsync().Result);

            // Without a nombre value the greeting uses the signed-in user's name, ana, and
            // Registros is still 0.
            Assert.Equal("{\"Saludo\":\"Hola ana\",\"Registros\":0}", client.GetStringAsync("example/saludo").Result);
            // registro answers with an empty body but adds to the count, since the next greeting
            // reports Registros as 1.
            Assert.Equal("", client.GetStringAsync("example/registro?nombre=Luis").Result);
            // The route and the header name both match regardless of case: Example/Saludo with a
            // Nombre header reaches the service and greets Pepe.
            var request = new HttpRequestMessage(HttpMethod.Get, "Example/Saludo");
            request.Headers.Add("Nombre", "Pepe");
            Assert.Equal("{\"Saludo\":\"Hola Pepe\",\"Registros\":1}", client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
            // When both the query and a header carry nombre, the query value Luis is used.
            request = new HttpRequestMessage(HttpMethod.Get, "example/saludo?nombre=Luis");
            request.Headers.Add("nombre", "Pepe");
            Assert.Contains("Hola Luis", client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);

            using var anonymous = Client(host);
            // Anonymous calls to a plugin service and to plugin administration both get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.GetAsync("example/saludo").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Post(anonymous, "api/Plugins/deactivate", KernelHost.ExampleModule).StatusCode);
            // An unknown service under a known module gets 404.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("example/nada").Result.StatusCode);

            // Deactivating removes the route (404), activating restores it (200), and uninstalling
            // removes it again.
            Assert.Equal("true", Post(client, "api/Plugins/deactivate", KernelHost.ExampleModule).Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("example/saludo").Result.StatusCode);
            Assert.Equal("true", Post(client, "api/Plugins/activate", KernelHost.ExampleModule).Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.OK, client.GetAsync("example/saludo").Result.StatusCode);
            Post(client, "api/Plugins/uninstall", new[] { KernelHost.ExampleModule }).EnsureSuccessStatusCode();
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("example/saludo").Result.StatusCode);

            var missing = Path.Combine(host.Folder, "Nada.Manifest.json");
            // A missing manifest is reported inside the returned list, not as an error status.
            Assert.Contains("El archivo " + missing + " no existe o es inválido", Post(client, "api/Plugins/install", new[] { missing }).Content.ReadFromJsonAsync<List<string>>().Result);
        }

        [Fact]
        public void ARestartKeepsTheUsersAndTheInstalledPlugins()
        {
            string folder;
            using (var host = new KernelHost())
            {
                folder = host.Folder;
                using var client = Client(host, Register(host, Ana).Token);
                Post(client, "api/Plugins/install", new[] { host.CopyExamplePlugin() }).EnsureSuccessStatusCode();
            }

            // A new host on the same folder accepts ana's login and serves the plugin without
            // installing it again.
            using (var host = new KernelHost(folder))
            {
                using var client = Client(host, Login(host, Ana).Token);
                Assert.Equal("{\"Saludo\":\"Hola ana\",\"Registros\":0}", client.GetStringAsync("example/saludo").Result);
            }
        }

        [Fact]
        public void SpecflowTestsSignsInOnceAndCallsThePluginServices()
        {
            using var host = new KernelHost();
            Register(host, Ana);
            host.PluginServices().Install(host.CopyExamplePlugin());
            // The URL and credentials go in an appsettings.json in the host folder. The current
            // directory is switched there only while SpecflowTests is constructed.
            File.WriteAllText(Path.Combine(host.Folder, "appsettings.json"), JsonSerializer.Serialize(new Dictionary<string, string> { ["Kernel Url"] = host.Url, ["UserName"] = Ana.UserName, ["Password"] = Ana.Password }));
            var currentDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(host.Folder);
            try
            {
                // The constructor fills the static KernelWebAPIUrl and LoginToken that are read
                // below.
                new SpecflowTests();
            }
            finally
            {
                // Restored in finally, so a failing constructor does not leave later tests in the
                // host folder.
                Directory.SetCurrentDirectory(currentDirectory);
            }

            string url = SpecflowTests.KernelWebAPIUrl, token = SpecflowTests.LoginToken;
            // GetRequestWithHeaders sends nombre as a header and GetRequestWithParameters sends it
            // in the query; both report the status through the out argument.
            var saludo = SpecflowTests.GetRequestWithHeaders<Dictionary<string, JsonElement>>(url, token, "example/saludo", out var statusCode, new SpecflowTestsParam("nombre", "Pepe"));
            Assert.Equal(HttpStatusCode.OK, statusCode);
            Assert.Equal("Hola Pepe", saludo["Saludo"].GetString());
            saludo = SpecflowTests.GetRequestWithParameters<Dictionary<string, JsonElement>>(url, token, "example/saludo", out statusCode, new SpecflowTestsParam("nombre", "Luis"));
            Assert.Equal("Hola Luis", saludo["Saludo"].GetString());
            // For an unknown service the helper returns null and reports 404.
            Assert.Null(SpecflowTests.GetRequestWithParameters<Dictionary<string, JsonElement>>(url, token, "example/nada", out statusCode));
            Assert.Equal(HttpStatusCode.NotFound, statusCode);
            // Without a token the helper returns null, and BadRequest is expected rather than the
            // 401 an anonymous HttpClient gets.
            Assert.Null(SpecflowTests.GetRequestWithHeaders<Dictionary<string, JsonElement>>(url, null, "example/saludo", out statusCode));
            Assert.Equal(HttpStatusCode.BadRequest, statusCode);
        }
    }
}
