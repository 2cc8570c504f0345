// Stand-in for Microsoft.Identity.Web.UI, which no package registry here serves. It holds only what
// DailyForecast uses: AddMicrosoftIdentityUI() and the MicrosoftIdentity/Account SignIn endpoint,
// which challenges through the scheme Microsoft.Identity.Web registers.
// Compiled into the web app (see DailyForecast.App.csproj), so MVC finds the controller there.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Identity.Web.UI
{
    public static class MicrosoftIdentityWebUiMvcBuilderExtensions
    {
        public static IMvcBuilder AddMicrosoftIdentityUI(this IMvcBuilder builder) => builder;
    }
}

namespace Microsoft.Identity.Web.UI.Areas.MicrosoftIdentity.Controllers
{
    [AllowAnonymous]
    [Route("MicrosoftIdentity/Account")]
    public sealed class AccountController : Controller
    {
        [HttpGet("SignIn/{scheme?}")]
        public IActionResult SignIn([FromRoute] string? scheme, [FromQuery] string? redirectUri)
        {
            var redirect = !string.IsNullOrEmpty(redirectUri) && Url.IsLocalUrl(redirectUri) ? redirectUri : Url.Content("~/");
            return Challenge(new AuthenticationProperties { RedirectUri = redirect }, scheme ?? OpenIdConnectDefaults.AuthenticationScheme);
        }
    }
}
