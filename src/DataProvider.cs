/*
 * Providers that turn the controller's source into a tree: its roots, an item's children, and the
 * item chain from a root down to a given item. The base class keeps the source, adapts it to an
 * IBindingList and forwards list changes to subclasses, except property-descriptor changes. The
 * subclasses respond by calling the controller's RefreshData. The self-reference provider
 * precomputes parent and children maps from key and parent members, while the hierarchy provider
 * reads children on demand. The controller calls Destroy before replacing a provider, which
 * unhooks the list handler.
 */
namespace DevExpress.Xpf.Controls.Internal {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using DevExpress.Mvvm.Native;

    public interface IBreadcrumbDataProvider {
        IEnumerable<object> OriginSource { get; set; }
        IEnumerable<object> Roots { get; }
        void RefreshData();
        IEnumerable<object> FindPath(object item);
        IEnumerable<object> GetChildren(object item);
        void Destroy();
    }

    public abstract class BreadcrumbBaseDataProvider : IBreadcrumbDataProvider {
        public BreadcrumbBaseDataProvider(BreadcrumbDataController controller) {
            Controller = controller;
        }
        #region Origin Source

        IEnumerable<object> originSource;

        protected BreadcrumbDataController Controller {
            get;
        }

        public IEnumerable<object> OriginSource {
            get { return originSource; }
            set {
                // Null becomes an empty array, so subclasses can enumerate OriginSource without
                // null checks.
                SetPropertyHelper.Set(ref originSource, value ?? EmptyArray<object>.Instance, () => OnOriginSourceChanged());
            }
        }

        IBindingList SourceList {
            get;
            set;
        }

        void OnOriginSourceChanged() {
            // The handler is detached from the old list before SourceList is replaced, so only the
            // current list can trigger refreshes.
            DetachSourceListChanged();
            SourceList = BreadcrumbDataController.ExtractListSource(OriginSource);
            AttachSourceListChanged();
            OnOriginSourceChangedOverride();
        }

        void AttachSourceListChanged() {
            if(SourceList != null)
                SourceList.ListChanged += OnOriginListChanged;
        }

        void DetachSourceListChanged() {
            if(SourceList != null)
                SourceList.ListChanged -= OnOriginListChanged;
        }

        /// <summary>
        /// Property-descriptor changes alter the list's schema, not its items, so they do not
        /// trigger a refresh.
        /// </summary>
        static ListChangedType[] IgnoredChangedTypes = new ListChangedType[]
        {
            ListChangedType.PropertyDescriptorAdded, ListChangedType.PropertyDescriptorDeleted, ListChangedType.PropertyDescriptorChanged
        };

        protected virtual void OnOriginSourceChangedOverride() { }

        void OnOriginListChanged(object sender, ListChangedEventArgs e) {
            if(IgnoredChangedTypes.Contains(e.ListChangedType))
                return;
            OnOriginListChangedOverride();
        }

        protected virtual void OnOriginListChangedOverride() { }

        #endregion

        public abstract IEnumerable<object> Roots { get; }

        public virtual void RefreshData() { }

        public abstract IEnumerable<object> FindPath(object item);

        public abstract IEnumerable<object> GetChildren(object item);

        public void Destroy() {
            DetachSourceListChanged();
        }
    }

    /// <summary>
    /// Builds a tree from a flat list in which each item's parent member holds the key of another
    /// item.
    /// </summary>
    public class BreadcrumbSelfReferenceDataProvider : BreadcrumbBaseDataProvider {
        Dictionary<object, List<object>> ChildrenMap;
        Dictionary<object, object> ParentMap;

        string KeyMember {
            get;
        }

        string ParentMember {
            get;
        }

        public override IEnumerable<object> Roots {
            get { return RootsCollection; }
        }

        object[] RootsCollection {
            get;
            set;
        }

        bool IsInitialized {
            get;
        }

        /// <summary>
        /// IsInitialized stays false while OriginSource is set here, so the controller is not asked
        /// to refresh before this provider becomes its DataProvider. The maps and roots are built
        /// directly instead.
        /// </summary>
        public BreadcrumbSelfReferenceDataProvider(BreadcrumbDataController controller, string keyMember, string parentMember) : base(controller) {
            IsInitialized = false;
            KeyMember = keyMember;
            ParentMember = parentMember;
            ChildrenMap = new Dictionary<object, List<object>>();
            ParentMap = new Dictionary<object, object>();
            OriginSource = controller.Source;
            RefreshHierarchy();
            UpdateRoot();
            IsInitialized = true;
        }

        protected override void OnOriginSourceChangedOverride() {
            if(IsInitialized)
                Controller.RefreshData();
        }

        public override void RefreshData() {
            RefreshHierarchy();
            UpdateRoot();
        }

        protected override void OnOriginListChangedOverride() {
            Controller.RefreshData();
        }

        /// <summary>
        /// The accessor returns the parent item itself, not its key. For items {K=1, P=null} and
        /// {K=2, P=1}, ChildrenMap maps item 1 to [item 2], ParentMap maps item 2 to item 1, and
        /// ParentMap maps item 1 to null. A parent value that matches no key also gives null.
        /// </summary>
        private void RefreshHierarchy() {
            ChildrenMap.Clear();
            ParentMap.Clear();

            var parentAccessor = GetSelfReferenceAccessor(OriginSource, KeyMember, ParentMember);

            foreach(var item in OriginSource) {
                var parentKey = parentAccessor(item);
                if(parentKey != null)
                    ChildrenMap.GetOrAdd(parentKey, () => new List<object>()).Add(item);
                ParentMap[item] = parentKey;
            }
        }

        static Func<object, object> GetSelfReferenceAccessor(IEnumerable<object> source, string keyMemberPath, string parentMemberPath) {
            // With duplicate keys the first item wins; an item with no key value uses itself as the
            // key.
            var keysMap = source.GroupBy(x => GetKey(x, keyMemberPath)).ToDictionary(x => x.Key, x => x.First());
            // With yields null when the parent value is null, and GetValueOrDefault yields null
            // for a key that no item has.
            return (item) => GetParentKey(item, parentMemberPath).With(x => keysMap.GetValueOrDefault(x));
        }

        static object GetKey(object item, string keyMember) {
            return PropertyDescriptorHelper.TryGetMemberValue(item, keyMember).Match(x => x, item) ?? item;
        }

        static object GetParentKey(object item, string parentMember) {
            return PropertyDescriptorHelper.TryGetMemberValue(item, parentMember).GetValueOrDefault(null);
        }

        void UpdateRoot() {
            // Indexing ParentMap directly is valid because RefreshHierarchy has added an entry for
            // every source item.
            RootsCollection = ChooseRoots(OriginSource, x => ParentMap[x], GetChildrenList);
        }

        /// <summary>
        /// Picks one root per connected group. Items without a parent score int.MaxValue plus their
        /// child count, computed as a long, so they outrank any item that has a parent; child count
        /// breaks ties. The root's whole group is then removed, so a cycle with no parentless item
        /// still gets one of its members as its root.
        /// </summary>
        static object[] ChooseRoots(IEnumerable<object> source, Func<object, object> getParent, Func<object, List<object>> getChildren) {
            var sourceSet = new HashSet<object>(source);
            List<object> roots = new List<object>();

            while(sourceSet.Any()) {
                var root = sourceSet.MaxBy(x => getParent(x) == null ? (long)int.MaxValue + getChildren(x).Count : getChildren(x).Count);
                roots.Add(root);
                sourceSet.ExceptWith(ExtractConnectedElements(root, getParent, getChildren));
            }

            return roots.ToArray();
        }

        /// <summary>
        /// Depth-first walk over both parent and child links. The visited set stops the walk from
        /// looping on cycles.
        /// </summary>
        static IEnumerable<object> ExtractConnectedElements(object root, Func<object, object> getParent, Func<object, IEnumerable<object>> getChildren) {
            var stack = new Stack<object>();
            var viewedElements = new HashSet<object>();
            stack.Push(root);

            while(stack.Any()) {
                var item = stack.Pop();
                if(!viewedElements.Contains(item))
                    viewedElements.Add(item);

                var parent = getParent(item);
                if(parent != null && !viewedElements.Contains(parent))
                    stack.Push(parent);

                getChildren(item).Where(x => !viewedElements.Contains(x)).ForEach(stack.Push);
            }

            return viewedElements.ToArray();
        }

        /// <summary>
        /// Climbs ParentMap and prepends each item. It stops at a root, at a null parent, or at an
        /// item already in the path, which happens in a cycle. For C under B under root A, the
        /// result is [A, B, C]. An item not in the source gives null.
        /// </summary>
        public override IEnumerable<object> FindPath(object item) {
            if(!ParentMap.ContainsKey(item))
                return null;

            var path = new List<object>();

            object node = item;
            while(node != null && !path.Contains(node)) {
                path.Insert(0, node);
                if(Roots.Contains(node))
                    break;
                node = ParentMap[node];
            }

            return path;
        }

        public override IEnumerable<object> GetChildren(object item) {
            return GetChildrenList(item);
        }

        List<object> GetChildrenList(object item) {
            return ChildrenMap.GetValueOrDefault(item) ?? new List<object>();
        }
    }

    /// <summary>
    /// Builds the tree from the source's items as roots and the children that the accessor reads.
    /// </summary>
    public class BreadcrumbHierarchyDataProvider : BreadcrumbBaseDataProvider {
        string ParentMember {
            get;
        }

        HierarchyChildrenAccessor ChildrenAccessor {
            get;
        }

        public override IEnumerable<object> Roots {
            get { return OriginSource; }
        }

        /// <summary>
        /// No initialization guard is needed here because this class does not react to OriginSource
        /// changes; children are read only when asked for.
        /// </summary>
        public BreadcrumbHierarchyDataProvider(BreadcrumbDataController controller, string parentMember, HierarchyChildrenAccessor childrenAccessor) : base(controller) {
            ParentMember = parentMember;
            ChildrenAccessor = childrenAccessor;
            OriginSource = controller.Source;
        }

        protected override void OnOriginListChangedOverride() {
            Controller.RefreshData();
        }

        public override IEnumerable<object> FindPath(object item) {
            // Climbing the parent member is cheaper than walking the whole tree from the roots.
            return ParentMember != null ? FindPathByParent(item) : FindPath(Roots, item);
        }

        /// <summary>
        /// Climbs the parent member and prepends each item until it reaches an item in the root
        /// list. If a null parent is reached first, the item lies under no root and the result is
        /// null.
        /// </summary>
        IEnumerable<object> FindPathByParent(object item) {
            var path = new List<object>();
            for(var node = item; node != null; node = PropertyDescriptorHelper.TryGetMemberValue(node, ParentMember).GetValueOrDefault(null)) {
                path.Insert(0, node);
                if(Roots.Contains(node))
                    return path;
            }
            return null;
        }

        /// <summary>
        /// Searches depth-first through children, matching with object Equals, and returns the
        /// chain to the first match. With roots [A], A's children [B] and B's children [C],
        /// FindPath(C) gives [A, B, C]. In the worst case every node is visited.
        /// </summary>
        IEnumerable<object> FindPath(IEnumerable<object> items, object item) {
            foreach(var child in items) {
                if(Equals(child, item))
                    return new[] { child };
                var path = FindPath(GetChildren(child), item);
                if(path != null)
                    return new[] { child }.Concat(path);
            }
            return null;
        }

        public override IEnumerable<object> GetChildren(object item) {
            return ChildrenAccessor(item);
        }
    }

    /// <summary>
    /// Shows the source's items as roots with no children.
    /// </summary>
    public class BreadcrumbPlainListDataProvider : BreadcrumbHierarchyDataProvider {
        /// <summary>
        /// With no parent member and no children, FindPath can find only items that are in the
        /// source itself, each as a one-item chain.
        /// </summary>
        public BreadcrumbPlainListDataProvider(BreadcrumbDataController controller) : base(controller, null, item => EmptyArray<object>.Instance) {
        }
    }
}
