using System;
using System.Security.Cryptography;
using System.Text;
using Cosmos.CalsaRo.Api.Models;

namespace Cosmos.CalsaRo.Renderers.SmartCore.Netstandard
{
    /// <summary>
    /// Checks that a sign-in answer arrived as the sign-in service signed it: its Signature is the
    /// Base64 SHA-256 of "Authenticated:UserId:Key".
    /// </summary>
    public static class Security
    {
        public static bool VerifyAuthReponse(AuthResponse authResponse)
        {
            return authResponse != null && authResponse.Signature == Sign(authResponse);
        }

        public static string Sign(AuthResponse authResponse)
        {
            var text = $"{authResponse.Authenticated}:{authResponse.UserId}:{authResponse.Key}";
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
