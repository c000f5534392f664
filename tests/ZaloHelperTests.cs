/*
 * Unit tests of ZaloHelper's PKCE values and ZaloService's phone formats, with no host.
 */
using System.Linq;
using Xunit;

namespace GALREVAN.Authentication.Zalo.Tests
{
  public class ZaloHelperTests
  {
    [Fact]
    public void GenerateCodeChallenge_GivesRfc7636AppendixBChallenge()
    {
      // The S256 challenge is the base64url SHA-256 of the verifier with padding dropped, which
      // gives 43 characters.
      Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", ZaloHelper.GenerateCodeChallenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
    }

    [Fact]
    public void GenerateCodeVerifier_Gives43LettersAndDigits()
    {
      var verifier = ZaloHelper.GenerateCodeVerifier();
      Assert.Equal(43, verifier.Length);
      Assert.All(verifier, character => Assert.True(char.IsAsciiLetterOrDigit(character)));
    }

    [Fact]
    public void GeneratePhoneVariations_Of84Number()
    {
      // The null dependencies go unused by this method. The 84 becomes 0, then the number is
      // regrouped 4+6 and 3+3+4 with dots and spaces.
      var variations = new ZaloService(null, null, null, null).GeneratePhoneVariations("84912345678");
      Assert.Equal(new[] { "84912345678", "+84912345678", "0912345678", "0912.345678", "091.234.5678", "0912 345678", "091 234 5678" }, variations.ToArray());
    }
  }
}
