/*
 * Token response fields; the snake_case names bind directly to JSON keys such as access_token and
 * expires_in.
 */
namespace DiscoveryService.DTO
{
  public class TokenData
  {
    public string access_token { get; set; }
    public string token_type { get; set; }
    public int expires_in { get; set; }
    public string scope { get; set; }
    public string jti { get; set; }
    public string login_request { get; set; }
  }
}
