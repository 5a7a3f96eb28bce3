using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SyraTra.Core.Authentication;

/// <summary>
/// HTTP Digest authentication as RFC 2617 defines it (MD5, qop=auth or no qop)
/// </summary>
public static class Rfc2617DigestAuth
{
    /// <summary>
    /// A parsed WWW-Authenticate Digest challenge
    /// </summary>
    public class DigestChallenge
    {
        /// <summary>Realm</summary>
        public string Realm { get; set; } = string.Empty;

        /// <summary>Server nonce</summary>
        public string Nonce { get; set; } = string.Empty;

        /// <summary>Quality of protection offered, if any</summary>
        public string? Qop { get; set; }

        /// <summary>Opaque value to return unchanged, if any</summary>
        public string? Opaque { get; set; }

        /// <summary>Algorithm, if given</summary>
        public string? Algorithm { get; set; }
    }

    /// <summary>
    /// A computed Digest response with the values that go with it into the header
    /// </summary>
    public class DigestResponse
    {
        /// <summary>The request digest</summary>
        public string Response { get; set; } = string.Empty;

        /// <summary>Quality of protection used ("auth"), or null without qop</summary>
        public string? Qop { get; set; }

        /// <summary>Nonce count as eight hex digits</summary>
        public string NonceCount { get; set; } = string.Empty;

        /// <summary>Client nonce</summary>
        public string Cnonce { get; set; } = string.Empty;
    }

    private static readonly Regex ParameterPattern = new(@"(\w+)\s*=\s*(?:""([^""]*)""|([^\s,]+))", RegexOptions.Compiled);

    /// <summary>
    /// Parses the parameters of a Digest challenge; null when realm or nonce is missing
    /// </summary>
    public static DigestChallenge? ParseChallenge(string challenge)
    {
        var parameters = ParameterPattern.Matches(challenge)
            .GroupBy(m => m.Groups[1].Value.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Groups[2].Success ? g.First().Groups[2].Value : g.First().Groups[3].Value);

        if (!parameters.TryGetValue("realm", out var realm) || !parameters.TryGetValue("nonce", out var nonce))
        {
            return null;
        }

        return new DigestChallenge
        {
            Realm = realm,
            Nonce = nonce,
            Qop = parameters.GetValueOrDefault("qop"),
            Opaque = parameters.GetValueOrDefault("opaque"),
            Algorithm = parameters.GetValueOrDefault("algorithm")
        };
    }

    /// <summary>
    /// Computes the response: MD5(HA1:nonce:nc:cnonce:qop:HA2) with qop=auth, MD5(HA1:nonce:HA2) without qop,
    /// where HA1 = MD5(username:realm:password) and HA2 = MD5(method:uri)
    /// </summary>
    public static DigestResponse ComputeResponse(DigestChallenge challenge, string method, string uri, string username, string password, int nonceCount, string? cnonce = null)
    {
        var ha1 = Md5Hex($"{username}:{challenge.Realm}:{password}");
        var ha2 = Md5Hex($"{method}:{uri}");
        var qop = challenge.Qop?.Split(',').Select(q => q.Trim()).FirstOrDefault(q => q == "auth");
        var result = new DigestResponse
        {
            Qop = qop,
            NonceCount = nonceCount.ToString("x8"),
            Cnonce = cnonce ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant()
        };

        result.Response = qop == null
            ? Md5Hex($"{ha1}:{challenge.Nonce}:{ha2}")
            : Md5Hex($"{ha1}:{challenge.Nonce}:{result.NonceCount}:{result.Cnonce}:{qop}:{ha2}");
        return result;
    }

    /// <summary>
    /// Builds the parameters of the Authorization: Digest header
    /// </summary>
    public static string BuildAuthorizationHeader(DigestChallenge challenge, DigestResponse response, string username, string uri)
    {
        var header = new StringBuilder();
        header.Append($"username=\"{username}\", realm=\"{challenge.Realm}\", nonce=\"{challenge.Nonce}\", uri=\"{uri}\", response=\"{response.Response}\"");
        if (challenge.Opaque != null)
        {
            header.Append($", opaque=\"{challenge.Opaque}\"");
        }
        if (response.Qop != null)
        {
            header.Append($", qop={response.Qop}, nc={response.NonceCount}, cnonce=\"{response.Cnonce}\"");
        }
        return header.ToString();
    }

    private static string Md5Hex(string value)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
