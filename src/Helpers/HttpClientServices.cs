using Kernel.Core.Security;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Polly;
using Polly.Extensions.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Kernel.Helpers
{
    /// <summary>
    /// Cliente HTTP del portal para llamar a los servicios de la WebAPI en nombre del usuario
    /// </summary>
    public class HttpClientServices
    {
        private readonly HttpClient _httpClient;
        private readonly TokensManager _tokensManager;
        private readonly ILogger<HttpClientServices> _logger;

        public HttpClientServices(HttpClient httpClient, TokensManager tokensManager, ILogger<HttpClientServices> logger)
        {
            _httpClient = httpClient;
            _tokensManager = tokensManager;
            _logger = logger;
        }

        /// <summary>
        /// GET a module/service con los pares clave/valor de args como query y el token del usuario de tokenGuid;
        /// la respuesta JSON se lee como T (default si no tiene contenido)
        /// </summary>
        public T Get<T>(string tokenGuid, string action, object[] args)
        {
            var parameters = args?.OfType<KeyValuePair<string, StringValues>>() ?? Enumerable.Empty<KeyValuePair<string, StringValues>>();
            var request = new HttpRequestMessage(HttpMethod.Get, QueryHelpers.AddQueryString(action, parameters));
            var loginToken = _tokensManager.FindToken(Guid.TryParse(tokenGuid, out var guid) ? guid : null);
            if (loginToken != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginToken.Token);
            else
                _logger.LogWarning("No se encontró el token {tokenGuid} para llamar a {action}", tokenGuid, action);

            using var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
            var content = response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return string.IsNullOrEmpty(content) ? default : JsonSerializer.Deserialize<T>(content, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
    }

    public static class HttpClientServicesExtensions
    {
        /// <summary>
        /// Registra el cliente con la url base, reintentos y circuit breaker que informan a la política de errores
        /// </summary>
        public static IHttpClientBuilder AddHttpClient<TClient>(this IServiceCollection services, string url, IHttpClientErrorPolicy policy) where TClient : class
        {
            return services.AddHttpClient<TClient>(client => client.BaseAddress = new Uri(url))
                .AddPolicyHandler(HttpPolicyExtensions.HandleTransientHttpError()
                    .WaitAndRetryAsync(3, retry => TimeSpan.FromMilliseconds(200 * retry), policy.OnRetry))
                .AddPolicyHandler(HttpPolicyExtensions.HandleTransientHttpError()
                    .CircuitBreakerAsync(4, TimeSpan.FromSeconds(30), policy.OnBreak, policy.OnReset));
        }
    }
}
