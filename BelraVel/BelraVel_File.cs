namespace BelraVel
{
    /// <summary>
    /// File types of the synced files; the numbers are the ones the settings carry.
    /// </summary>
    public enum BelraVel_File
    {
        Media = 2,
        Temporary = 4
    }
}
