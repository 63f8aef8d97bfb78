/*
 * Declares string storage keyed by name, with get, set and delete operations.
 */
namespace BelraVel
{
    public interface ISecureValueStorage
    {
        string GetString(string key);
        void SetString(string key, string value);
        void DeleteString(string key);
    }
}
