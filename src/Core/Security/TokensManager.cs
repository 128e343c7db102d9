using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using System.Security.Claims;

namespace Kernel.Core.Security
{
    public class TokensManager : IDisposable
    {
        private readonly ILogger<TokensManager> _logger;
        protected ConcurrentDictionary<string, LoginToken> Tokens { get; } = new ConcurrentDictionary<string, LoginToken>();

        private bool _disposed;

        public TokensManager(ILogger<TokensManager> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// intenta encontrar el token asociado al usuario
        /// </summary>
        /// <param name="identity"></param>
        /// <returns>null si no existe</returns>
        public LoginToken FindToken(IIdentity identity)
        {
            return FindToken(FindGuid(identity));
        }

        /// <summary>
        /// intenta encontrar el token
        /// </summary>
        /// <param name="guid"></param>
        /// <returns>null si no existe</returns>
        public LoginToken FindToken(Guid? guid)
        {
            // el guid es necesario
            if (!guid.HasValue)
                return null;

            // validar el guid
            if (guid == Guid.Empty || string.IsNullOrEmpty(guid.ToString()))
            {
                _logger.LogWarning($"El guid especificado es inválido");
                return null;
            }

            if (Tokens.TryGetValue(guid.ToString(), out var loginToken))
                return loginToken;

            // el token no fue encontrado
            return null;
        }

        /// <summary>
        /// añade el token único del usuario; si ya existe, se actualiza
        /// </summary>
        /// <param name="loginToken"></param>
        /// <returns>true si fue posible añadir el token</returns>
        public bool AddToken(LoginToken loginToken)
        {
            // Keys are Guid strings. The empty Guid is refused so it never becomes a key.
            // FindToken looks up by Guid.ToString(), which is lowercase with hyphens, so
            // loginToken.Guid must use that same form to be found.
            if (loginToken is null || string.IsNullOrEmpty(loginToken.Guid) || loginToken.Guid == Guid.Empty.ToString())
                return false;

            bool ok;
            // TryUpdate only replaces the entry if it still holds oldLoginToken. If another thread
            // changed or removed it in between, the call returns false and is logged, with no
            // retry.
            if (Tokens.TryGetValue(loginToken.Guid, out var oldLoginToken))
                ok = Tokens.TryUpdate(loginToken.Guid, loginToken, oldLoginToken);
            else
                ok = Tokens.TryAdd(loginToken.Guid, loginToken);

            if (!ok)
                _logger.LogError("No se pudo adicionar el token {token} para el usuario {userName}", loginToken.Guid, loginToken.UserName);

            return ok;
        }

        /// <summary>
        /// limpia el token del usuario
        /// </summary>
        /// <param name="identity"></param>
        /// <returns></returns>
        public bool RemoveToken(IIdentity identity)
        {
            return RemoveToken(FindGuid(identity));
        }

        /// <summary>
        /// limpia el token del usuario
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public bool RemoveToken(Guid? guid)
        {
            // no es necesario intentar borrar si el guid no está
            var token = guid?.ToString();
            // This is null only when guid has no value. Guid.Empty is not refused here, but
            // AddToken never stores it, so removal just finds nothing.
            if (string.IsNullOrEmpty(token))
                return false;

            // remueve el token
            return Tokens.TryRemove(guid.ToString(), out LoginToken removedToken);
        }

        /// <summary>
        /// limpia todos los tokens elementos
        /// </summary>
        public void ClearTokens()
        {
            Tokens.Clear();
        }

        /// <summary>
        /// busca el guid de la identidad especificada
        /// </summary>
        /// <param name="identity"></param>
        /// <returns>el parámetro especificado es null, o la identidad no está autenticada</returns>
        protected Guid? FindGuid(IIdentity identity)
        {
            // Only a ClaimsIdentity can give an id. Other identity types are logged and give null,
            // while a null identity gives null without a log.
            if (identity is ClaimsIdentity claimsIdentity)
            {
                var guidClaim = claimsIdentity.Claims.FirstOrDefault(x => x.Type == ClaimTypes.NameIdentifier);
                // new Guid throws FormatException when the claim value is not a GUID, and that
                // exception reaches callers of FindToken and RemoveToken.
                if (guidClaim != null)
                    return new Guid(guidClaim.Value);
            }
            else if (identity != null)
                _logger.LogWarning("FindGuid: El usuario especificado es inválido");

            return null;
        }

        internal virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Set first so a later Dispose call or the finalizer does nothing.
                _disposed = true;

                _logger.LogInformation("Disposing TokensManager");

                // clean up managed resources.
                Tokens.Clear();

                if (disposing)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            }
        }

        ~TokensManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
