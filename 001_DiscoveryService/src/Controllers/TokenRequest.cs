/*
 * Binds the grant_type, username and password form fields, and each is left null when its field is
 * absent.
 */
using Microsoft.AspNetCore.Mvc;

namespace DiscoveryService.Controllers
{
    public class TokenRequest
    {
        [FromForm(Name = "grant_type")]
        public string? GrantType { get; set; }

        [FromForm(Name = "username")]
        public string? Username { get; set; }

        [FromForm(Name = "password")]
        public string? Password { get; set; }
    }
}
