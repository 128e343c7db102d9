/*
 * Drives the example portal end to end. It builds configuration from an optional appsettings.json
 * plus the command line, starts the portal kernel and logs in against the back end's WebAPI. It
 * registers the returned token, installs the plugin named by the PluginManifest setting, and
 * prints the example/saludo menu reply before and after calling the Registro action. The same
 * LoginToken is passed in every event call, so the plugins manager can hand its Guid to the hooks.
 */
using Kernel.Core.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Portal
{
    public class Program
    {
        /// <summary>
        /// Ingresa al back end, instala el plugin del portal y muestra lo que responde el plugin del back end
        /// al menú Saludo, antes y después de la acción Registro
        /// </summary>
        public static void Main(string[] args)
        {
            // Command-line values are added after the JSON file, so they override keys of the same
            // name.
            var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", true).AddCommandLine(args).Build();
            var portal = new PortalApp(configuration);
            portal.ConfigureServices(new ServiceCollection());
            portal.StartApplication();

            var loginModel = new LoginModel { UserName = configuration["UserName"], Password = configuration["Password"] };
            // Kernel Url is the same setting name that PortalApp reports as DefaultWebAPIUrl.
            using var client = new HttpClient { BaseAddress = new Uri(configuration["Kernel Url"]) };
            // EnsureSuccessStatusCode throws on a non-success status before the body is read, so a
            // failed login stops the program here.
            var loginToken = client.PostAsJsonAsync("api/Authenticate/login", loginModel).Result.EnsureSuccessStatusCode()
                .Content.ReadFromJsonAsync<LoginToken>().Result;
            // Stored so the token can later be found by its Guid, which GetHooks copies onto the
            // hooks.
            portal.ApplicationServices.GetRequiredService<TokensManager>().AddToken(loginToken);

            var pluginServices = portal.ApplicationServices.GetRequiredService<Kernel.Plugins.Services>();
            // Install yields one result per manifest, and each is printed on its own line.
            foreach (var result in pluginServices.Install(new List<string> { configuration["PluginManifest"] }))
                Console.WriteLine(result);

            Console.WriteLine("Saludo: " + portal.KernelAPI.DoMenuEvent<JsonElement>("example", "saludo", loginToken));
            // The pair uses the key nombre and the StringValues shape that ExampleModule's Param
            // looks for. The user name is sent as that value.
            portal.KernelAPI.DoAction("PortalPlugin.PortalModule.Registro",
                new object[] { loginToken, new KeyValuePair<string, StringValues>("nombre", loginToken.UserName) });
            Console.WriteLine("Saludo: " + portal.KernelAPI.DoMenuEvent<JsonElement>("example", "saludo", loginToken));

            // Disposes the plugins manager, which unloads the plugins but leaves their saved
            // configuration file unchanged.
            portal.EndApplication();
        }
    }
}
