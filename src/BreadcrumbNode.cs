namespace DevExpress.Xpf.Controls.Internal {
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Media;
    using DevExpress.Mvvm.Native;

    /// <summary>
    /// One item of the tree; its text, image and children are read through the controller's
    /// adapter and data provider.
    /// </summary>
    public class BreadcrumbNode : INotifyPropertyChanged {
        ReadOnlyCollection<BreadcrumbNode> childNodes;

        public BreadcrumbNode(BreadcrumbNode parentNode, object item, BreadcrumbDataController controller) {
            ParentNode = parentNode;
            Item = item;
            Controller = controller;
            var notifier = item as INotifyPropertyChanged;
            if(notifier != null)
                notifier.PropertyChanged += (sender, e) => Controller.NotifyItemPropertyChanged(this, e.PropertyName);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected BreadcrumbDataController Controller {
            get;
        }

        public BreadcrumbNode ParentNode {
            get;
        }

        public object Item {
            get;
        }

        public virtual string Text {
            get { return Controller.DataAdapter.GetDisplayText(Item); }
        }

        public virtual ImageSource Image {
            get { return Controller.DataAdapter.GetImage(Item); }
        }

        public bool HasChildren {
            get { return Controller.DataAdapter.HasChildren(Item) ?? !BreadcrumbDataController.IsEmptyCollection(ChildNodes); }
        }

        public ReadOnlyCollection<BreadcrumbNode> ChildNodes {
            get { return childNodes ?? (childNodes = CreateChildNodes().ToReadOnlyCollection()); }
        }

        protected virtual IEnumerable<BreadcrumbNode> CreateChildNodes() {
            return Controller.DataProvider.GetChildren(Item).Select(x => Controller.CreateNode(this, x));
        }

        internal void UpdateProperty(BreadcrumbDataController.UpdateNodeProperty property) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property.ToString()));
        }
    }

    /// <summary>
    /// The unseen top of the tree: its children are the provider's roots, made with no parent node
    /// so that paths start at the top item.
    /// </summary>
    public class BreadcrumbRootNode : BreadcrumbNode {
        public BreadcrumbRootNode(BreadcrumbDataController controller) : base(null, null, controller) {
        }

        public override string Text {
            get { return null; }
        }

        public override ImageSource Image {
            get { return null; }
        }

        protected override IEnumerable<BreadcrumbNode> CreateChildNodes() {
            return Controller.DataProvider.Roots.Select(x => Controller.CreateNode(null, x));
        }
    }

    /// <summary>
    /// The empty selection: it shows the controller's EmptySelectionText and has no children.
    /// </summary>
    public class BreadcrumbEmptyNode : BreadcrumbNode {
        public BreadcrumbEmptyNode(BreadcrumbDataController controller) : base(null, null, controller) {
        }

        public override string Text {
            get { return Controller.EmptySelectionText; }
        }

        public override ImageSource Image {
            get { return null; }
        }

        protected override IEnumerable<BreadcrumbNode> CreateChildNodes() {
            return EmptyArray<BreadcrumbNode>.Instance;
        }
    }

    /// <summary>
    /// One suggestion of Navigate: an item with its full path, image and text.
    /// </summary>
    public class BreadcrumbPathNode {
        public BreadcrumbPathNode(object item, string path, ImageSource image, string text) {
            Item = item;
            Path = path;
            Image = image;
            Text = text;
        }

        public object Item {
            get;
        }

        public string Path {
            get;
        }

        public ImageSource Image {
            get;
        }

        public string Text {
            get;
        }
    }
}
