namespace Kernel.Core.Security
{
    /// <summary>
    /// Token de un usuario autenticado. Guid es el claim NameIdentifier del JWT y la clave en TokensManager
    /// </summary>
    public class LoginToken
    {
        public string Guid { get; set; }
        public string UserName { get; set; }
        public string Token { get; set; }
    }
}
