using System.Collections.ObjectModel;

namespace Qualenix.Utils
{
    /// <summary>
    /// The app's observable collection, base of the localized string lists.
    /// </summary>
    public class MyObservableCollection<T> : ObservableCollection<T>
    {
    }
}
