using System;

namespace LibUtils.Sockets
{
    /// <summary>
    /// A socket as MySocket wraps it; Accept hands the accepted connection back under this type.
    /// </summary>
    public interface IMySocket : IDisposable
    {
    }
}
