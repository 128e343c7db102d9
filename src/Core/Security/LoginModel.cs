namespace Kernel.Core.Security
{
    /// <summary>
    /// Datos de ingreso y registro de un usuario
    /// </summary>
    public class LoginModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
