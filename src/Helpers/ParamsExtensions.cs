using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using System.Linq;

namespace Kernel.Helpers
{
    public static class ParamsExtensions
    {
        /// <summary>
        /// Parámetros como texto plano: los pares clave/valor del Listener como "clave=valor", el resto con ToString
        /// </summary>
        public static IEnumerable<string> GetPlainParams(this object[] parameters)
        {
            return parameters?.Select(x => x is KeyValuePair<string, StringValues> param ? $"{param.Key}={param.Value}" : x?.ToString()) ?? Enumerable.Empty<string>();
        }
    }
}
