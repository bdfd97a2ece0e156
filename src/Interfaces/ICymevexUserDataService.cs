/*
 * Reads and writes one query string kept on a user's profile; the controller stores refresh tokens
 * in it, keyed by site id.
 */
namespace Cymevex.Norravan.Plugins.Optimizely.Interfaces
{
    public interface ICymevexUserDataService
    {
        bool TryGetProfileValue(string username, out string queryString);

        bool TrySetProfileValue(string username, string queryString);
    }
}
