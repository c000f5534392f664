/*
 * Makes the random strings and the PKCE challenge that RedirectLogin uses.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace GALREVAN.Authentication.Zalo
{
  public static class ZaloHelper
  {
    private const string CodeVerifierCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// Draws each of 43 characters from the 62 letters and digits using a cryptographic random
    /// source; 43 is the shortest verifier PKCE allows.
    /// </summary>
    public static string GenerateCodeVerifier()
    {
      char[] chars = new char[43];
      for (int i = 0; i < chars.Length; i++)
      {
        chars[i] = CodeVerifierCharacters[RandomNumberGenerator.GetInt32(CodeVerifierCharacters.Length)];
      }
      return new string(chars);
    }

    /// <summary>
    /// Returns the SHA-256 of the ASCII verifier as unpadded base64url: the 32-byte hash gives 44
    /// base64 characters ending in one '=', which is stripped, leaving 43.
    /// </summary>
    public static string GenerateCodeChallenge(string codeVerifier)
    {
      var bytes = Encoding.ASCII.GetBytes(codeVerifier);
      using (var sha256 = SHA256.Create())
      {
        var hash = sha256.ComputeHash(bytes);
        var base64String = Convert.ToBase64String(hash).Trim();
        
        // Convert standard Base64 to Base64 URL-safe by replacing characters
        base64String = base64String.Replace("+", "-");
        base64String = base64String.Replace("/", "_");
        base64String = Regex.Replace(base64String, "=+$", "");
        
        return base64String;
      }
    }
  }
}
