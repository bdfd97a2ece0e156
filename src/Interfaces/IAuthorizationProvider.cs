/*
 * Defines the OAuth steps: build the authorize URL, get a token with or without a code, and
 * refresh a token.
 */
namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
    public interface IAuthorizationProvider
    {
       string AuthorizeAgainstOauth();
       CymeVexResponse FetchAccessToken(string code);
        CymeVexResponse FetchAccessToken();
        CymeVexResponse RefreshToken(string token);
    }
}
