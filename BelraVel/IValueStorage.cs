namespace BelraVel
{
    /// <summary>
    /// Device-provided store for plain values kept under a key; keys come from Defaults.ValueStorage.
    /// </summary>
    public interface IValueStorage
    {
        string GetString(string key);
        void SetString(string key, string value);
    }
}
