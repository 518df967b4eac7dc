namespace LibUtils
{
    /// <summary>
    /// Common helpers, imported with "using static" by the app's data stores and pages. None is needed yet.
    /// </summary>
    public static class CommonUtils
    {
    }
}
