/*
 * Builds a compact HS256-signed web token by hand. A fixed header and a payload of iss, aud, exp
 * and extra string claims are each base64url-encoded, joined with a dot, and signed with
 * HMAC-SHA256 over that joined text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.Plugins.Common.Http
{
    public static class JwtTokenGenerator
    {
        public static string GenerateToken(Dictionary<string,string> claims, string issuer, string audience, DateTimeOffset expirationTime, string signingKey)
        {
            var header = "{\"alg\":\"HS256\",\"typ\":\"JWT\"}";
            var encodedHeader = Base64UrlEncode(header);

            var claimsBuilder = new StringBuilder("{");
            claimsBuilder.Append("\"iss\":\"" + issuer + "\",");
            claimsBuilder.Append("\"aud\":\"" + audience + "\",");
            // exp is whole seconds since the Unix epoch; an expiry of 1970-01-01 00:01:40 UTC
            // gives 100.
            claimsBuilder.Append($"\"exp\":{expirationTime.ToUnixTimeSeconds()}");

            foreach (var pair in claims)
            {
                // Claims with a null or empty value are left out entirely. Every included claim is
                // written as a JSON string.
                if (!string.IsNullOrEmpty(pair.Value))
                    claimsBuilder.Append(",\"" + pair.Key + "\":\"" + pair.Value + "\"");
            }

            claimsBuilder.Append("}");
            var encodedPayload = Base64UrlEncode(claimsBuilder.ToString());

            var unsignedToken = encodedHeader + "." + encodedPayload;
            var signature = ComputeHmacSha256(unsignedToken, signingKey);
            return unsignedToken + "." + signature;
        }

        private static string Base64UrlEncode(string input)
        {
            var inputBytes = Encoding.UTF8.GetBytes(input);
            return Base64UrlEncode(inputBytes);
        }

        private static string Base64UrlEncode(byte[] input)
        {
            var output = Convert.ToBase64String(input);
            // Base64url form: "+" becomes "-", "/" becomes "_", and the trailing "=" padding is
            // dropped. Four input bytes give "xxxxxw==" in standard base64, which becomes
            // "xxxxxw".
            output = output.Replace("+", "-").Replace("/", "_").TrimEnd(new char[] { '=' });
            return output;
        }

        private static string ComputeHmacSha256(string data, string key)
        {
            var encoding = Encoding.ASCII;
            // The key is turned into bytes with ASCII encoding, so the same string must be used on
            // the verifying side.
            var keyBytes = encoding.GetBytes(key);
            var messageBytes = encoding.GetBytes(data);

            using (var hmac = new HMACSHA256(keyBytes))
            {
                var hash = hmac.ComputeHash(messageBytes);
                // The 32-byte HMAC-SHA256 hash is base64url-encoded into the third token segment.
                return Base64UrlEncode(hash);
            }
        }
    }
}
