/*
 * Handles login and registration over HTTP by passing the posted LoginModel to NEUserManager and
 * turning its result into a status code.
 */
using Kernel.Core.Security;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Kernel.WebAPI.Controllers
{
    /// <summary>
    /// Registro e ingreso de usuarios
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class AuthenticateController : ControllerBase
    {
        private readonly NEUserManager _userManager;

        public AuthenticateController(NEUserManager userManager)
        {
            _userManager = userManager;
        }

        [HttpPost("login")]
        public async Task<ActionResult<LoginToken>> Login([FromBody] LoginModel loginModel)
        {
            var loginToken = await _userManager.LoginAsync(loginModel);
            // A null token from LoginAsync means the credentials were rejected, which is answered
            // with 401.
            return loginToken == null ? Unauthorized() : loginToken;
        }

        [HttpPost("register")]
        public async Task<IActionResult> Register([FromBody] LoginModel loginModel)
        {
            var result = await _userManager.CreateAsync(loginModel);
            // A failed creation sends its errors back in a 400 body, and WebAPITests expects a
            // repeated user name to report DuplicateUserName.
            return result.Succeeded ? Ok() : BadRequest(result.Errors);
        }
    }
}
