namespace Qualenix
{
    /// <summary>
    /// The app's helpers, imported with "using static" by the models. None is needed yet.
    /// </summary>
    public static class Util
    {
    }
}
