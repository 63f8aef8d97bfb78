/*
 * Access mode for opened files, where ReadWrite's value 3 equals Read 1 combined with Write 2.
 */
namespace BelraVel
{
    public enum FileAccess
    {
        Read = 1,
        Write = 2,
        ReadWrite = 3
    }
}
