namespace Qualenix.Controls
{
    /// <summary>
    /// The entry cell of a password.
    /// </summary>
    public class PasswordCell : MyEntryCell
    {
    }
}
