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
        void OnRetry(DelegateResult<HttpResponseMessage> arg1, TimeSpan arg2);
        void OnBreak(DelegateResult<HttpResponseMessage> arg1, TimeSpan arg2);
        void OnReset();
    }
}
