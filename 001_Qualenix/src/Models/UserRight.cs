namespace Qualenix.Models
{
    /// <summary>
    /// Rights for share or files
    /// </summary>
    public enum UserRight
    {
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = 3
    }
}
