// Stand-in for the outside data helper namespace that the library imports: only the members that
// the library calls, written from those calls.
namespace DevExpress.Data.Helpers {
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// A list of a sequence's items that follows the sequence's own collection changes.
    /// </summary>
    public class EnumerableObservableWrapper<T> : ObservableCollection<T> {
        public EnumerableObservableWrapper(IEnumerable source) : base(source.Cast<T>()) {
            var notifier = source as INotifyCollectionChanged;
            if(notifier == null)
                return;
            notifier.CollectionChanged += (sender, e) => {
                Items.Clear();
                foreach(var item in source.Cast<T>())
                    Items.Add(item);
                OnCollectionChanged(e);
            };
        }
    }

    public enum ItemPropertyNotificationMode {
        None,
    }

    /// <summary>
    /// A binding list over a list that raises ListChanged when the list reports a collection change.
    /// </summary>
    public class BindingListAdapterBase : BindingList<object> {
        BindingListAdapterBase(IList<object> list) : base(list) {
            var notifier = list as INotifyCollectionChanged;
            if(notifier != null)
                notifier.CollectionChanged += (sender, e) => ResetBindings();
        }

        public static IBindingList CreateFromList(IList list, ItemPropertyNotificationMode mode) {
            return new BindingListAdapterBase(list as IList<object> ?? new EnumerableObservableWrapper<object>(list));
        }
    }
}
