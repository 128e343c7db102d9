using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace Kernel.Core.Security
{
    /// <summary>
    /// Registra usuarios y los autentica con Identity; el ingreso entrega un JWT firmado con JWT:Secret
    /// </summary>
    public class NEUserManager
    {
        private readonly UserManager<IdentityUser> _userManager;
        private readonly IConfiguration _configuration;

        public NEUserManager(UserManager<IdentityUser> userManager, IConfiguration configuration)
        {
            _userManager = userManager;
            _configuration = configuration;
        }

        public Task<IdentityResult> CreateAsync(LoginModel loginModel)
        {
            return _userManager.CreateAsync(new IdentityUser(loginModel.UserName), loginModel.Password);
        }

        /// <summary>
        /// null si el usuario no existe o la contraseña no es válida
        /// </summary>
        public async Task<LoginToken> LoginAsync(LoginModel loginModel)
        {
            var user = await _userManager.FindByNameAsync(loginModel.UserName ?? "");
            if (user == null || !await _userManager.CheckPasswordAsync(user, loginModel.Password))
                return null;

            // El guid identifica este ingreso: es el NameIdentifier del token
            var loginToken = new LoginToken { Guid = Guid.NewGuid().ToString(), UserName = user.UserName };
            loginToken.Token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, loginToken.Guid), new Claim(ClaimTypes.Name, user.UserName) }),
                Expires = DateTime.UtcNow.AddHours(3),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:Secret"])), SecurityAlgorithms.HmacSha256)
            });

            return loginToken;
        }
    }
}
