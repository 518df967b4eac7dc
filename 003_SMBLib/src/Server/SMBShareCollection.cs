namespace SMBLib.Server
{
    /// <summary>
    /// The shares a server offers (FileSystemShare items).
    /// </summary>
    public class SMBShareCollection : SMBLibrary.Server.SMBShareCollection
    {
    }
}
