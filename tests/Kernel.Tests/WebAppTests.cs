/*
 * Tests for the web-app side of the kernel, each run against a back-end kernel from KernelHost.
 * They cover the portal example program's printed output, portal menu registration, retry and
 * circuit-breaking against a stopped back end, and functions that each kind of kernel rejects.
 * StartPortal builds a PortalApp from in-memory configuration, configures its services, starts it
 * and then installs the portal plugin. The tests that use it end the portal with EndApplication.
 */
using Kernel.API;
using Kernel.Core.Security;
using Kernel.Plugins.Events;
using Kernel.WebApp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Portal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace Kernel.Tests
{
    public class WebAppTests
    {
        private const string PortalModule = "PortalPlugin.PortalModule";

        /// <summary>
        /// Guarda los mensajes de log
        /// </summary>
        private sealed class LogCollector : ILoggerProvider, ILogger
        {
            /// <summary>
            /// A thread-safe queue, so log calls made on any thread can add messages while the test
            /// reads them.
            /// </summary>
            public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();
            /// <summary>
            /// The collector hands itself out for every category, so all categories end up in the
            /// same queue.
            /// </summary>
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            /// <summary>
            /// Level, event id and scope are ignored; only the formatted text is kept, which the
            /// retry test matches by its prefix.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Messages.Enqueue(formatter(state, exception));
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// El portal de ejemplo, con el plugin del portal instalado, para el back end de url
        /// </summary>
        private static PortalApp StartPortal(string url, string folder, ILoggerProvider logs = null)
        {
            // The plugins configuration file sits inside the given folder, so each test keeps its
            // own plugin set.
            var portal = new PortalApp(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Kernel Url"] = url,
                ["PluginsConfigurationFile"] = Path.Combine(folder, "portal-plugins.json")
            }).Build());
            var services = new ServiceCollection();
            if (logs != null)
                services.AddLogging(x => x.AddProvider(logs));
            // Services are configured before StartApplication, and the plugin is installed only
            // afterwards because Plugins.Services is resolved from ApplicationServices.
            portal.ConfigureServices(services);
            portal.StartApplication();
            portal.ApplicationServices.GetRequiredService<Plugins.Services>().Install(KernelHost.CopyPlugin(folder, Path.Combine("examples", "PortalPlugin"), PortalModule));
            return portal;
        }

        [Fact]
        public void ThePortalExamplePrintsTheBackEndAnswerForItsUser()
        {
            // The using declaration disposes the host when the test ends.
            using var host = new KernelHost();
            WebAPITests.Register(host, WebAPITests.Ana);
            host.PluginServices().Install(host.CopyExamplePlugin());
            var manifest = KernelHost.CopyPlugin(host.Folder, Path.Combine("examples", "PortalPlugin"), PortalModule);

            // Console output is captured to read what Program.Main prints, and the original writer
            // is restored in finally even if Main throws.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Setting Logging:LogLevel:Default to None keeps log lines out of the captured
                // text.
                Portal.Program.Main(new[] { "--Kernel Url=" + host.Url, "--UserName=ana", "--Password=" + WebAPITests.Ana.Password, "--PluginManifest=" + manifest,
                    "--PluginsConfigurationFile=" + Path.Combine(host.Folder, "portal-plugins.json"), "--Logging:LogLevel:Default=None" });
            }
            finally
            {
                Console.SetOut(console);
            }

            // The same greeting must appear twice, first with Registros 0 and then with 1, so the
            // program prints the back-end answer at least twice.
            Assert.Contains("Saludo: {\"Saludo\":\"Hola ana\",\"Registros\":0}\n", output.ToString());
            Assert.Contains("Saludo: {\"Saludo\":\"Hola ana\",\"Registros\":1}\n", output.ToString());
        }

        [Fact]
        public void PluginMenusAreFoundKeptUniqueOrderedByPositionAndRemoved()
        {
            // Nothing is expected to listen on port 1; this test only uses menu registration in
            // the portal.
            var portal = StartPortal("http://127.0.0.1:1/", Directory.CreateTempSubdirectory().FullName);
            var manager = portal.ApplicationServices.GetRequiredService<PluginsManagerWebApp>();
            var menu = portal.KernelAPI.FindMenu("example", "saludo");
            Assert.Equal(PortalModule + ".Saludo", menu.FullEventName);
            Assert.Equal(EventType.Filter, menu.EventType);

            var evento = new Filter<int>("Otro", "Evento", null);
            // A menu whose group and service are already taken is rejected even when it comes from
            // another plugin.
            var error = Assert.Throws<Exception>(() => portal.KernelAPI.AddMenu(new MenuInfo("Otro", "example", "saludo", evento, "Otro", 0, null)));
            Assert.Contains("Ya existe un servicio menú", error.Message);
            portal.KernelAPI.AddMenu(new MenuInfo("Otro", "otro", "ultimo", evento, "Último", 9, null));
            portal.KernelAPI.AddMenu(new MenuInfo("Otro", "otro", "primero", evento, "Primero", 0, null));
            // Menus come back sorted by position: primero at 0 first, ultimo at 9 last, and the
            // portal plugin's saludo between them.
            Assert.Equal(new[] { "primero", "saludo", "ultimo" }, manager.MenuInfos.Select(x => x.Service));

            // Removal names the full identity: plugin, group, service, event type, and the event's
            // owner and name.
            manager.RemoveMenu("Otro", "otro", "primero", EventType.Filter, "Otro", "Evento");
            Assert.Null(portal.KernelAPI.FindMenu("otro", "primero"));
            // Uninstalling the portal module drops its menus but leaves menus added by other
            // plugins.
            portal.ApplicationServices.GetRequiredService<Plugins.Services>().Uninstall(new List<string> { PortalModule });
            Assert.Null(portal.KernelAPI.FindMenu("example", "saludo"));
            Assert.NotNull(portal.KernelAPI.FindMenu("otro", "ultimo"));
            portal.EndApplication();
        }

        [Fact]
        public void CallsToAStoppedBackEndAreRetriedThenBreakTheCircuit()
        {
            // The host is disposed at once, so its URL has no back end answering.
            var host = new KernelHost();
            host.Dispose();
            var logs = new LogCollector();
            var portal = StartPortal(host.Url, host.Folder, logs);
            var tokensManager = portal.ApplicationServices.GetRequiredService<TokensManager>();
            var loginToken = new LoginToken { Guid = Guid.NewGuid().ToString(), UserName = "ana", Token = "jwt" };
            // The token is registered with the portal so the menu call is made for a logged-in
            // user.
            tokensManager.AddToken(loginToken);

            Assert.Throws<HttpRequestException>(() => portal.KernelAPI.DoMenuEvent<JsonElement>("example", "saludo", loginToken));
            // Three retries are logged before the single break that opens the circuit, and the
            // call then fails with HttpRequestException.
            Assert.Equal(3, logs.Messages.Count(x => x.StartsWith("In OnRetry")));
            Assert.Single(logs.Messages, x => x.StartsWith("In OnBreak"));

            portal.EndApplication();
            // Ending the application removes the tokens it holds.
            Assert.Null(tokensManager.FindToken(new Guid(loginToken.Guid)));
        }

        [Fact]
        public void WebFunctionsThrowOnTheOtherKindOfKernel()
        {
            using var host = new KernelHost();
            var backEnd = host.Get<Kernel.API.Services>();
            // The back-end kernel rejects the web-only functions; the expected message keeps the
            // double space exactly as written.
            Assert.Contains("Error en AddMenu:  el objeto no tiene implementada esta función", Assert.Throws<Exception>(() => backEnd.AddMenu(null)).Message);
            Assert.Contains("Error en FindMenu:", Assert.Throws<Exception>(() => backEnd.FindMenu("example", "saludo")).Message);
            Assert.Contains("Error en WepAPICallback:", Assert.Throws<Exception>(() => backEnd.WepAPICallback<object>(null, "example/saludo", null)).Message);

            var portal = StartPortal(host.Url, host.Folder);
            var webService = new WebService("Otro", "otro", "servicio", new Filter<int>("Otro", "Evento", null));
            // The portal kernel, in turn, rejects AddWebService.
            Assert.Contains("Error en AddWebService:", Assert.Throws<Exception>(() => portal.KernelAPI.AddWebService(webService)).Message);
            portal.EndApplication();
        }
    }
}
