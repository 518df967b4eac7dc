namespace Qualenix
{
    /// <summary>
    /// The app's helpers, imported with "using static" by the models; it has no members.
    /// </summary>
    public static class Util
    {
    }
}
