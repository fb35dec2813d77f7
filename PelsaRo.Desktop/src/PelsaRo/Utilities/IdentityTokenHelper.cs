/*
 * Decodes the JWT held in NotificationIcon.OptBPU with ReadJwtToken and returns its "sub" claim.
 * It returns null when the token is blank or has no such claim, and a malformed token throws to
 * the caller.
 */
using PelsaRo.Desktop;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PelsaRo.Utilities
{
    public static class IdentityTokenHelper
    {
        public static string? GetSubject()
        {
            if (string.IsNullOrWhiteSpace(NotificationIcon.OptBPU)) return null;

            var handler = new JwtSecurityTokenHandler();
            var jwt = handler.ReadJwtToken(NotificationIcon.OptBPU);

            return jwt.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
        }
    }
}
