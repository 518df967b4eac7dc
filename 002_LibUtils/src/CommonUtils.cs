namespace LibUtils
{
    /// <summary>
    /// Common helpers, imported with "using static" by the app's data stores and pages; it has no members.
    /// </summary>
    public static class CommonUtils
    {
    }
}
