/*
 * Gives collection-change event args a settable OldItems, so the old-item list can be replaced
 * after the object is constructed.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Qualenix.Utils
{
    public class MyNotifyCollectionChangedEventArgs : NotifyCollectionChangedEventArgs
    {
        /// <summary>
        ///     Construct a NotifyCollectionChangedEventArgs that describes a reset change.
        /// </summary>
        public MyNotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action) : base(action)
        {
            
        }

        /// <summary>
        ///     Construct a NotifyCollectionChangedEventArgs that describes a multi-item change.
        /// </summary>
        public MyNotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, IList items) : base(action, items)
        {
            
        }

        /// <summary>
        /// Hides the base property only for code typed as this class. Through a base reference, the
        /// inherited getter still reads the same field.
        /// </summary>
        public new IList OldItems
        {
            get { return base.OldItems; }
            set
            {
                // Writes the base class's private _oldItems field by reflection. If that field is
                // not found, f is null and the value is silently not stored.
                FieldInfo f =  typeof(NotifyCollectionChangedEventArgs)
                        .GetField("_oldItems", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null)
                    f.SetValue(this, value);
            }
        }

    }
}
