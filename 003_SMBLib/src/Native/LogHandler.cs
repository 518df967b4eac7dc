/*
 * Callback type that takes a LibUtils severity and a message string.
 */
namespace SMBLib.Native
{
    internal delegate void LogHandler(LibUtils.Severity severity, string message);
}
