namespace DevExpress.Xpf.Controls.Internal {
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Media;

    /// <summary>
    /// What the hosting control hands to the controller: the members that shape the tree, custom
    /// texts and images, and its own path lookup. A property change rebuilds the tree.
    /// </summary>
    public interface IBreadcrumbDataAdapter : INotifyPropertyChanged {
        string DisplayMember { get; }
        string ImageMember { get; }
        string HasChildMember { get; }
        string ChildMember { get; }
        string ParentMember { get; }
        string KeyMember { get; }
        IChildSelector ChildSelector { get; }

        /// <summary>
        /// Null lets the display member give the text.
        /// </summary>
        string GetCustomDisplayText(object item);

        /// <summary>
        /// Null lets the image member give the image.
        /// </summary>
        ImageSource GetCustomImage(object item);

        /// <summary>
        /// The items of a typed path from the top down, or null to let the controller match display
        /// texts.
        /// </summary>
        IEnumerable<object> QueryPath(IEnumerable<string> path);
    }

    public interface IChildSelector {
        IEnumerable<object> SelectChildren(object item);
    }

    public delegate IEnumerable<object> HierarchyChildrenAccessor(object item);
}
