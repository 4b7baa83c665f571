/*
 * Collects the Authorization and Host request headers into one object for actions to bind.
 */
using Microsoft.AspNetCore.Mvc;

namespace DiscoveryService.Controllers
{
    public class HeaderData
    {
          [FromHeader(Name = "Authorization")]
          public string AuthorizationToken { get; set; }

          [FromHeader(Name = "Host")]
          public string Host { get; set; }
    }
}
