/*
 * Builds an HS256 JSON Web Token by hand. A fixed header and a payload with iss, aud, exp and
 * optional organization, terminal and CRM ids are each Base64url-encoded and joined with a dot.
 * That joined string is then signed with HMAC-SHA256, and the signature is appended as the third
 * part.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.SolbeTia.Http.BaseHttpClient {
	public static class JwtTokenGenerator {
		public static string GenerateToken(
			string organizationId,
			string terminalId,
			string crmId,
			string issuer,
			string audience,
			DateTimeOffset expirationTime,
			string signingKey
		) {
			var encodedHeader = Base64UrlEncode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}");

			var payloadBuilder = new StringBuilder("{");
			payloadBuilder.Append($"\"iss\":\"{issuer}\",");
			payloadBuilder.Append($"\"aud\":\"{audience}\",");
			// exp is in Unix seconds; an expiry one hour after the epoch gives 3600.
			payloadBuilder.Append($"\"exp\":{expirationTime.ToUnixTimeSeconds()}");

			// Null or empty ids are left out. Each optional claim starts with a comma because exp
			// is written without a trailing one.
			if (!string.IsNullOrEmpty(organizationId))
				payloadBuilder.Append($",\"organization_id\":\"{organizationId}\"");

			if (!string.IsNullOrEmpty(terminalId))
				payloadBuilder.Append($",\"terminal_id\":\"{terminalId}\"");

			if (!string.IsNullOrEmpty(crmId))
				payloadBuilder.Append($",\"crm_id\":\"{crmId}\"");

			payloadBuilder.Append("}");

			var encodedPayload = Base64UrlEncode(payloadBuilder.ToString());
			var dataToSign = encodedHeader + "." + encodedPayload;

			var signature = ComputeHmacSha256(dataToSign, signingKey);

			return dataToSign + "." + signature;
		}

		private static string Base64UrlEncode(string input) {
			return Base64UrlEncode(Encoding.UTF8.GetBytes(input));
		}

		private static string Base64UrlEncode(byte[] input) {
			var base64 = Convert.ToBase64String(input);

			// Switches to the URL-safe alphabet and drops padding, so "ab+/==" becomes "ab-_".
			return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
		}

		private static string ComputeHmacSha256(string data, string key) {
			// Key and data are read as ASCII bytes, and the resulting hash is Base64url-encoded
			// like the other two parts.
			var keyBytes = Encoding.ASCII.GetBytes(key);
			var dataBytes = Encoding.ASCII.GetBytes(data);

			using (var hmac = new HMACSHA256(keyBytes)) {
				var hash = hmac.ComputeHash(dataBytes);
				return Base64UrlEncode(hash);
			}
		}
	}
}
