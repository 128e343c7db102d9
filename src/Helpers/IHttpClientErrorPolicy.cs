using Polly;
using System;
using System.Net.Http;

namespace Kernel.Helpers
{
    /// <summary>
    /// Recibe los eventos de reintento y de circuit breaker de las llamadas HTTP a la WebAPI
    /// </summary>
    public interface IHttpClientErrorPolicy
    {
        void OnRetry(DelegateResult<HttpResponseMessage> outcome, TimeSpan retryDelay);
        void OnBreak(DelegateResult<HttpResponseMessage> outcome, TimeSpan breakDelay);
        void OnReset();
    }
}
