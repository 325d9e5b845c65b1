/*
 * Keeps breadcrumb selection state over a data source. It picks a data provider from the adapter's
 * member settings, builds a fresh root node, and turns items, item chains or text paths into
 * BreadcrumbNode chains. Adapter changes, source changes and refreshes rebuild the provider or its
 * data and then the root and selection. They run through an ActionsLocker, which postpones them
 * between BeginDataInit and EndDataInit. The selection records whether it came from one item or an
 * item chain so it can be replayed on the rebuilt data. Navigate lists child suggestions for a
 * partly typed text path.
 */
namespace DevExpress.Xpf.Controls.Internal {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using DevExpress.Data.Helpers;
    using DevExpress.Mvvm.Native;

    public class BreadcrumbDataController {
        public BreadcrumbDataController(IBreadcrumbDataAdapter dataAdapter) {
            DataAdapter = dataAdapter;
            // Subscribing before the state is built means any later adapter change rebuilds the
            // provider and restores nodes.
            DataAdapter.PropertyChanged += OnDataAdapterPropertyChanged;

            // The capacity matches the three action indexes declared below. A larger index would
            // be out of range while the locker is locked.
            UpdateLocker = new ActionsLocker(3);
            UpdateDataProvider();
            UpdateRootNode();
            SelectEmptyNode();
        }
        #region Data

        const int DataAdapterChangedActionIndex = 0;
        const int SourceChangedActionIndex = 1;
        const int DataRefreshActionIndex = 2;

        IEnumerable<object> source;
        string emptySelectionText;

        public IBreadcrumbDataAdapter DataAdapter {
            get;
        }

        public IBreadcrumbDataProvider DataProvider {
            get;
            private set;
        }

        public IEnumerable<object> Source {
            get { return source; }
            set {
                SetPropertyHelper.Set(ref source, value, () => OnSourceChanged());
            }
        }

        public BreadcrumbRootNode RootNode {
            get;
            private set;
        }

        public BreadcrumbNode SelectedNode {
            get;
            private set;
        }

        /// <summary>
        /// Caches the node whose children Navigate last listed. RestoreNodes clears it because it
        /// belongs to the previous tree.
        /// </summary>
        public BreadcrumbNode NavigatedNode {
            get;
            set;
        }

        /// <summary>
        /// Records how the current selection was made so RestoreSelection can replay it the same
        /// way.
        /// </summary>
        SelectionChangedKind SelectionKind {
            get;
            set;
        }

        public string EmptySelectionText {
            get { return emptySelectionText; }
            set {
                SetPropertyHelper.Set(ref emptySelectionText, value, OnEmptySelectionTextChanged);
            }
        }

        /// <summary>
        /// UpdateSelection replaces null with the empty placeholder node, so after construction
        /// SelectedNode is never null.
        /// </summary>
        public bool IsEmptySelection {
            get { return SelectedNode is BreadcrumbEmptyNode; }
        }

        ActionsLocker UpdateLocker {
            get;
        }

        void OnDataAdapterPropertyChanged(object sender, PropertyChangedEventArgs e) {
            UpdateLocker.DoOrPostpone(() => {
                UpdateDataProvider();
                RestoreNodes();
            }, DataAdapterChangedActionIndex);
        }
        void OnSourceChanged() {
            UpdateLocker.DoOrPostpone(() => {
                DataProvider.OriginSource = Source;
                RestoreNodes();
            }, SourceChangedActionIndex);
        }

        void OnEmptySelectionTextChanged() {
            // Only the empty placeholder shows EmptySelectionText, so no other node needs
            // updating.
            if(!IsEmptySelection)
                return;

            SelectedNode.UpdateProperty(UpdateNodeProperty.Text);
        }

        /// <summary>
        /// The root is rebuilt before the selection is replayed because FindNode walks from
        /// RootNode. NavigatedNode is cleared because it points into the old tree.
        /// </summary>
        void RestoreNodes() {
            UpdateRootNode();
            RestoreSelection();
            NavigatedNode = null;
        }

        void UpdateRootNode() {
            RootNode = GetRootNode();
        }

        /// <summary>
        /// Item kind re-resolves the selected item through the provider, so the chain follows the
        /// item's current place in the data. Items kind replays the stored chain of items exactly.
        /// For example, a selection A &gt; B &gt; C made with SelectItems stays A &gt; B &gt; C
        /// even if C now lies elsewhere. An unknown kind throws.
        /// </summary>
        void RestoreSelection() {
            if(IsEmptySelection) {
                SelectEmptyNode();
                return;
            }
            switch(SelectionKind) {
                case SelectionChangedKind.Item:
                    SelectItem(SelectedNode.Item);
                    break;
                case SelectionChangedKind.Items:
                    SelectItems(GetNodesPath(SelectedNode).Select(x => x.Item));
                    break;
                default:
                    throw new Exception("SelectionChangedKind");
            }
        }

        /// <summary>
        /// Calls nest. Each BeginDataInit needs a matching EndDataInit, and postponed updates run
        /// only when the count returns to zero.
        /// </summary>
        public void BeginDataInit() {
            UpdateLocker.Lock();
        }

        public void EndDataInit() {
            UpdateLocker.Unlock();
        }

        public void RefreshData() {
            UpdateLocker.DoOrPostpone(() => {
                DataProvider.RefreshData();
                RestoreNodes();
            }, DataRefreshActionIndex);
        }

        void UpdateDataProvider() {
            // Destroy unhooks the old provider's ListChanged handler, so the discarded provider no
            // longer calls RefreshData on this controller.
            DataProvider?.Destroy();
            DataProvider = CreateDataProvider();
        }

        IBreadcrumbDataProvider CreateDataProvider() {
            // A children source, either the selector or the member, makes a hierarchy provider
            // even when ParentMember is set; the parent member is then used only by FindPath.
            // ParentMember alone makes a self-reference tree keyed by KeyMember. With neither set,
            // the result is a flat list.
            if(DataAdapter.ChildSelector != null || DataAdapter.ChildMember != null)
                return new BreadcrumbHierarchyDataProvider(this, DataAdapter.ParentMember, DataAdapter.GetHierarchyChildrenAccessor());
            if(DataAdapter.ParentMember != null)
                return new BreadcrumbSelfReferenceDataProvider(this, DataAdapter.KeyMember, DataAdapter.ParentMember);
            return new BreadcrumbPlainListDataProvider(this);
        }

        public void SelectItem(object item) {
            UpdateSelection(FindItem(item), SelectionChangedKind.Item);
        }

        public void SelectNode(BreadcrumbNode node) {
            UpdateSelection(node, SelectionChangedKind.Item);
        }

        public void SelectItems(IEnumerable<object> items) {
            UpdateSelection(FindItems(items), SelectionChangedKind.Items);
        }

        /// <summary>
        /// A trailing separator is dropped, so "A/B/" with "/" becomes ["A", "B"]. If the adapter's
        /// QueryPath resolves the path, that item chain is selected as Items kind. Otherwise the
        /// node texts are matched level by level and the result is selected as Item kind, falling
        /// back to the empty node when nothing matches.
        /// </summary>
        public void SelectPath(string path, string separator) {
            var parsedPath = SplitPath(path, separator, true);
            var node = QueryPath(parsedPath);
            if(node != null)
                UpdateSelection(node, SelectionChangedKind.Items);
            else
                UpdateSelection(FindNode(parsedPath), SelectionChangedKind.Item);
        }

        void SelectEmptyNode() {
            UpdateSelection(null, SelectionChangedKind.Item);
        }

        void UpdateSelection(BreadcrumbNode selectedNode, SelectionChangedKind kind) {
            SelectedNode = selectedNode ?? GetEmptySelectionNode();
            SelectionKind = kind;
        }

        /// <summary>
        /// The last segment is a filter prefix and the rest is the parent path. For "Docs\Rep" with
        /// "\", rootPath is ["Docs"] and the filter is "Rep", and the result is the children of
        /// Docs whose text starts with "Rep", ignoring case. A trailing separator is kept, so
        /// "Docs\" gives an empty filter and lists all children.
        /// </summary>
        public ReadOnlyCollection<BreadcrumbPathNode> Navigate(string path, string separator) {
            var parsedPath = SplitPath(path, separator, false);

            // A null path yields an empty array. Take(-1) then returns nothing and LastOrDefault
            // returns null, so the filter becomes empty.
            var rootPath = parsedPath.Take(parsedPath.Length - 1).ToArray();
            var filtrationString = parsedPath.LastOrDefault() ?? string.Empty;

            // The cached node is reused while its text path equals rootPath ignoring case, so
            // typing more filter characters does not re-resolve the parent.
            if(NavigatedNode == null || ShouldUpdateNavigatedNode(GetPath(NavigatedNode).ToArray(), rootPath)) {
                var node = QueryPath(rootPath) ?? FindNode(rootPath);
                // If nothing resolves, a non-empty path leaves NavigatedNode null and Navigate
                // returns null rather than an empty collection. An empty path falls back to the
                // root.
                if(node == null)
                    node = rootPath.Any() ? null : RootNode;
                NavigatedNode = node;
            }

            return NavigatedNode?.ChildNodes
                .Where(x => x.Text.StartsWith(filtrationString, StringComparison.InvariantCultureIgnoreCase))
                .Select(x => ConvertToPathNode(x, separator))
                .ToReadOnlyCollection();
        }

        static bool ShouldUpdateNavigatedNode(string[] oldPath, string[] newPath) {
            if(oldPath.Length != newPath.Length)
                return true;
            for(int i = 0; i < newPath.Length; i++) {
                if(!CompareString(oldPath[i], newPath[i]))
                    return true;
            }
            return false;
        }


        static BreadcrumbPathNode ConvertToPathNode(BreadcrumbNode node, string separator) {
            // The path text joins the texts of every node from the top down to this node. Item,
            // image and text are carried so a suggestion can be shown and then selected.
            return new BreadcrumbPathNode(node.Item, string.Join(separator, GetPath(node)), node.Image, node.Text);
        }

        #endregion

        #region Find Node By Item/Path

        /// <summary>
        /// The provider returns the item chain from the top down, or null if it cannot place the
        /// item. GetNode turns that chain into nodes.
        /// </summary>
        public BreadcrumbNode FindItem(object item) {
            if(item == null)
                return null;

            var hierarchy = DataProvider.FindPath(item);
            return GetNode(hierarchy);
        }

        public BreadcrumbNode FindItems(IEnumerable<object> items) {
            return GetNode(items);
        }

        public BreadcrumbNode FindPath(string path, string separator) {
            var parsedPath = SplitPath(path, separator, true);

            var node = QueryPath(parsedPath);
            return node ?? FindNode(parsedPath);
        }

        BreadcrumbNode QueryPath(IEnumerable<string> path) {
            // The adapter may resolve a text path to items itself. With passes a non-null result
            // to FindItems and otherwise yields null.
            return DataAdapter.QueryPath(path)
                .With(x => FindItems(x));
        }

        /// <summary>
        /// Walks down from RootNode one level per segment, comparing texts ignoring case. When
        /// several children match, the first one is used. A null or empty path returns null, not
        /// the root.
        /// </summary>
        BreadcrumbNode FindNode(IEnumerable<string> path) {
            if(path == null || !path.Any())
                return null;

            BreadcrumbNode parentNode = RootNode;
            foreach(var pathItem in path) {
                var children = parentNode.ChildNodes.Where(node => CompareString(node.Text, pathItem)).ToArray();
                if(!children.Any())
                    return null;
                parentNode = children[0];
            }

            return parentNode;
        }

        #endregion Find Node By Item/Path
        #region Get Node

        /// <summary>
        /// Builds a new node chain on every call, with each node's parent being the node built
        /// before it; the first node has no parent. An empty hierarchy returns null, which the
        /// selection turns into the empty node.
        /// </summary>
        BreadcrumbNode GetNode(IEnumerable<object> hierarchy) {
            if(hierarchy == null)
                return null;

            BreadcrumbNode node = null;

            foreach(var item in hierarchy) {
                node = CreateNode(node, item);
            }

            return node;
        }

        public BreadcrumbNode CreateNode(BreadcrumbNode parentNode, object item) {
            return new BreadcrumbNode(parentNode, item, this);
        }

        #endregion

        /// <summary>
        /// Display and image member changes update only this node. Changes to the child, parent or
        /// key member rebuild the data through RefreshData, which the locker may postpone. Names
        /// are compared ignoring case, and a name that matches no member does nothing.
        /// </summary>
        internal void NotifyItemPropertyChanged(BreadcrumbNode node, string propertyName) {
            if(CompareString(propertyName, DataAdapter.DisplayMember)) {
                node.UpdateProperty(UpdateNodeProperty.Text);
                return;
            }
            if(CompareString(propertyName, DataAdapter.ImageMember)) {
                node.UpdateProperty(UpdateNodeProperty.Image);
                return;
            }
            if(CompareString(propertyName, DataAdapter.ChildMember) || CompareString(propertyName, DataAdapter.ParentMember) || CompareString(propertyName, DataAdapter.KeyMember))
                RefreshData();
        }

        BreadcrumbRootNode GetRootNode() {
            return new BreadcrumbRootNode(this);
        }

        BreadcrumbNode GetEmptySelectionNode() {
            return new BreadcrumbEmptyNode(this);
        }

        #region Path Helpers
        /// <summary>
        /// When ignoreLastSeparator is true, one trailing separator is removed: "A/B/" gives ["A",
        /// "B"], and with false it gives ["A", "B", ""]. Empty segments are kept because the split
        /// uses StringSplitOptions.None.
        /// </summary>
        static string[] SplitPath(string path, string separator, bool ignoreLastSeparator) {
            if(path == null)
                return EmptyArray<string>.Instance;
            if(ignoreLastSeparator && path.EndsWith(separator))
                path = path.Substring(0, path.Length - separator.Length);
            return path.Split(separator.YieldIfNotNullToArray(), StringSplitOptions.None);
        }

        public static IEnumerable<BreadcrumbNode> GetNodesPath(BreadcrumbNode node) {
            if(node == null)
                return null;
            // Unfold follows ParentNode up to null and Reverse then orders the result from the top
            // down to the given node.
            return LinqExtensions.Unfold(node, x => x.ParentNode, x => x == null).Reverse();
        }

        public static string GetPath(BreadcrumbNode node, string separator) {
            return string.Join(separator, GetPath(node));
        }

        static IEnumerable<string> GetPath(BreadcrumbNode node) {
            var nodes = GetNodesPath(node);
            return nodes?.Select(x => x.Text);
        }

        #endregion

        #region Compare Helpers

        internal static bool CompareString(string a, string b) {
            return string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// An IBindingList is used as is and any other IList is adapted. A plain enumerable is
        /// first wrapped by EnumerableObservableWrapper and then adapted. Providers listen to
        /// ListChanged on the result.
        /// </summary>
        internal static IBindingList ExtractListSource(IEnumerable source) {
            if(source == null)
                return null;
            var list = source as IList ?? new EnumerableObservableWrapper<object>(source);
            if(list is IBindingList)
                return (IBindingList)list;
            return BindingListAdapterBase.CreateFromList(list, ItemPropertyNotificationMode.None);
        }

        internal static bool IsEmptyCollection(IEnumerable<object> collection) {
            return collection == null || !collection.Any();
        }

        #endregion

        internal enum UpdateNodeProperty {
            Text, Image, HasChildren,
        }

        enum SelectionChangedKind {
            Item,
            Items,
        }
        /// <summary>
        /// Holds one slot per action kind. While locked, a new request for a slot replaces the
        /// earlier one, so repeated changes of one kind collapse into a single run.
        /// </summary>
        public class ActionsLocker {
            int lockCount;

            List<Action> Actions {
                get;
            }

            bool IsLocked { get { return lockCount > 0; } }

            public ActionsLocker(int capacity) {
                Actions = new List<Action>(capacity);
                ResetActions(capacity);
                lockCount = 0;
            }
            public void Lock() {
                lockCount++;
            }
            public void Unlock() {
                lockCount--;
                if(!IsLocked)
                    DoIfPostponed();
            }
            public void DoOrPostpone(Action action, int index) {
                if(IsLocked) {
                    Actions[index] = action;
                    return;
                }
                action();
            }

            void DoIfPostponed() {
                // Only the first pending slot in index order runs, and then every slot is cleared.
                // For example, with an adapter change (slot 0) and a refresh (slot 2) both
                // pending, only the adapter action runs.
                Actions.FirstOrDefault(x => x != null)?.Invoke();
                ResetActions(Actions.Count);
            }

            /// <summary>
            /// Refilling the list with nulls keeps every index valid for the assignment in
            /// DoOrPostpone.
            /// </summary>
            void ResetActions(int capacity) {
                Actions.Clear();
                for(var i = 0; i < capacity; i++) {
                    Actions.Add(null);
                }
            }
        }
    }
}
