namespace Kernel.Core.Security
{
    /// <summary>
    /// El Startup que la implementa habilita el ingreso de usuarios, los tokens JWT y Authorize
    /// </summary>
    public interface IAuthorizeHandler
    {
    }
}
