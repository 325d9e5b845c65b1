/*
 * Tests of BreadcrumbDataController, driven through a fake adapter and a small tree of items that
 * raise change notifications. They cover the ways a tree is built: a child member, a child
 * selector, a key with a parent key, or a plain list. They also cover selecting items and typed
 * paths, suggestions while typing, and how changes to the source, the adapter or an item rebuild
 * the tree or update a node. Each test calls Tree() for fresh items, so no test sees another's
 * edits.
 */
namespace DevExpress.Xpf.Controls.Internal.Tests {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Media;
    using Xunit;

    public class BreadcrumbDataControllerTests {
        /// <summary>
        /// With its defaults ("Name" as display member, "Children" as child member), a bare Adapter
        /// gives the hierarchical tree. Only a ChildMember change is announced. Other member
        /// changes reach nodes only because a node asks the adapter again on each read.
        /// </summary>
        class Adapter : IBreadcrumbDataAdapter {
            string childMember = "Children";

            public event PropertyChangedEventHandler PropertyChanged;

            public string DisplayMember { get; set; } = "Name";
            public string ImageMember { get; set; }
            public string HasChildMember { get; set; }
            public string ParentMember { get; set; }
            public string KeyMember { get; set; }
            public IChildSelector ChildSelector { get; set; }
            public Func<object, string> CustomText { get; set; }
            public Func<IEnumerable<string>, IEnumerable<object>> Query { get; set; }

            public string ChildMember {
                get { return childMember; }
                set {
                    childMember = value;
                    // The provider-switch tests depend on this event, because it is the only way
                    // they tell the controller that the adapter changed.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChildMember)));
                }
            }

            public string GetCustomDisplayText(object item) {
                // Null while CustomText is unset, so the display member supplies the text.
                return CustomText?.Invoke(item);
            }

            public ImageSource GetCustomImage(object item) {
                // Always null, and no test sets ImageMember, so every node image here comes out as
                // whatever the controller gives for no image.
                return null;
            }

            public IEnumerable<object> QueryPath(IEnumerable<string> path) {
                // Null while Query is unset, so FindPath and SelectPath fall back to matching
                // display texts.
                return Query?.Invoke(path);
            }
        }

        class Selector : IChildSelector {
            public IEnumerable<object> SelectChildren(object item) {
                // The cast means this selector only works on sources of Item.
                return ((Item)item).Children;
            }
        }

        /// <summary>
        /// Only Name and Children raise PropertyChanged. Parent, Id, ParentId and HasMore change
        /// silently, so changing them never makes a node update.
        /// </summary>
        class Item : INotifyPropertyChanged {
            string name;
            IEnumerable<Item> children;

            /// <summary>
            /// Each child gets its Parent set here, which is what the ParentMember = "Parent" test
            /// walks upward.
            /// </summary>
            public Item(string name, params Item[] children) {
                this.name = name;
                this.children = children;
                foreach(var child in children)
                    child.Parent = this;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public Item Parent { get; set; }
            public int Id { get; set; }
            public int ParentId { get; set; }
            public bool? HasMore { get; set; }

            public string Name {
                get { return name; }
                set {
                    name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                }
            }

            public IEnumerable<Item> Children {
                get { return children; }
                set {
                    children = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Children)));
                }
            }

            public override string ToString() {
                // With no display member, the test expects this text, "item A" for A.
                return "item " + name;
            }
        }

        // A (b1, B2 (c)), D
        static Item[] Tree() {
            // The mixed case of "b1" and "B2" lets the path tests check case-insensitive matching.
            return new[] { new Item("A", new Item("b1"), new Item("B2", new Item("c"))), new Item("D") };
        }

        static BreadcrumbDataController Create(Adapter adapter, IEnumerable<object> source) {
            return new BreadcrumbDataController(adapter) { Source = source };
        }

        static string[] Texts(IEnumerable<BreadcrumbNode> nodes) {
            return nodes.Select(x => x.Text).ToArray();
        }

        static string SelectedPath(BreadcrumbDataController controller) {
            // For the node of c this gives "A/B2/c", the display texts from the top down.
            return BreadcrumbDataController.GetPath(controller.SelectedNode, "/");
        }

        [Fact]
        public void ChildMemberBuildsTreeWithDisplayTexts() {
            var adapter = new Adapter();
            var controller = Create(adapter, Tree());
            var a = controller.RootNode.ChildNodes[0];
            Assert.Equal(new[] { "A", "D" }, Texts(controller.RootNode.ChildNodes));
            Assert.Equal(new[] { "b1", "B2" }, Texts(a.ChildNodes));
            // With no HasChildMember set, the test expects A's non-empty child list to decide
            // HasChildren.
            Assert.True(a.HasChildren);
            Assert.False(controller.RootNode.ChildNodes[1].HasChildren);
            // The node is not rebuilt here. Text calls the adapter on every read, so the silent
            // member change shows at once.
            adapter.DisplayMember = null;
            Assert.Equal("item A", a.Text);
            adapter.CustomText = x => "custom";
            Assert.Equal("custom", a.Text);
            // The children can be anything enumerable, here two ints under an anonymous item, and
            // each one becomes a child node.
            var values = Create(new Adapter(), new object[] { new { Name = "N", Children = new List<int> { 1, 2 } } });
            Assert.Equal(2, values.RootNode.ChildNodes[0].ChildNodes.Count);
        }

        [Fact]
        public void ChildSelectorBuildsTreeAndParentMemberFindsPath() {
            var items = Tree();
            var adapter = new Adapter { ChildMember = null, ChildSelector = new Selector(), ParentMember = "Parent" };
            var controller = Create(adapter, items);
            Assert.Equal(new[] { "b1", "B2" }, Texts(controller.RootNode.ChildNodes[0].ChildNodes));
            // The selector finds children downward. Building the path for c needs the Parent chain
            // c, B2, A, read through ParentMember.
            controller.SelectItem(items[0].Children.Last().Children.Single());
            Assert.Equal("A/B2/c", SelectedPath(controller));
        }

        [Fact]
        public void SelfReferenceRootsAreItemsWithoutParentAndOnePerCycleGroup() {
            // C1 and C2 are each other's parents; B, below C1, has the most children of that group.
            var items = new[] {
                new Item("A") { Id = 1 }, new Item("A1") { Id = 2, ParentId = 1 },
                new Item("C1") { Id = 3, ParentId = 4 }, new Item("C2") { Id = 4, ParentId = 3 },
                new Item("B") { Id = 5, ParentId = 3 },
                new Item("D1") { Id = 6, ParentId = 5 }, new Item("D2") { Id = 7, ParentId = 5 }, new Item("D3") { Id = 8, ParentId = 5 },
            };
            var controller = Create(new Adapter { ChildMember = null, KeyMember = "Id", ParentMember = "ParentId" }, items);
            // A is a root because its ParentId of 0 matches no Id. No item of the cycle group C1,
            // C2, B, D1-D3 has a missing parent. The expected root is B, which has three children,
            // against C1's two (C2 and B) and C2's one (C1).
            Assert.Equal(new[] { "A", "B" }, Texts(controller.RootNode.ChildNodes));
            Assert.Equal(new[] { "A1" }, Texts(controller.RootNode.ChildNodes[0].ChildNodes));
            // B's children appear even though B's own parent, C1, is not shown above it.
            Assert.Equal(new[] { "D1", "D2", "D3" }, Texts(controller.RootNode.ChildNodes[1].ChildNodes));
        }

        [Fact]
        public void PlainListItemsAreRootsWithoutChildren() {
            var items = Tree();
            var adapter = new Adapter { ChildMember = null };
            // The Where call hands over a sequence that is neither a list nor a source of change
            // notifications.
            var controller = Create(adapter, items.Where(x => true));
            var a = controller.RootNode.ChildNodes[0];
            Assert.Equal(new[] { "A", "D" }, Texts(controller.RootNode.ChildNodes));
            // ChildMember, ChildSelector, KeyMember and ParentMember are all unset, so each item
            // stays a leaf.
            Assert.Empty(a.ChildNodes);
            Assert.False(a.HasChildren);
            // Neither of these assignments raises an event. The test relies on HasChildren asking
            // the adapter before it looks at the cached empty child list.
            adapter.HasChildMember = "HasMore";
            items[0].HasMore = true;
            Assert.True(a.HasChildren);
        }

        [Fact]
        public void SelectItemSelectsNestedItemOrEmpty() {
            var items = Tree();
            var controller = Create(new Adapter(), items);
            controller.SelectItem(items[0].Children.Last().Children.Single());
            Assert.Equal("A/B2/c", SelectedPath(controller));
            Assert.False(controller.IsEmptySelection);
            // An item that is not in the source cannot be found, so the selection goes empty
            // rather than keeping c.
            controller.SelectItem(new Item("x"));
            Assert.True(controller.IsEmptySelection);
            // D is selected first, so the null that follows must clear a real selection.
            controller.SelectItem(items[1]);
            controller.SelectItem(null);
            Assert.True(controller.IsEmptySelection);
        }

        [Fact]
        public void SelectPathAndFindPathMatchTextsOrAskAdapter() {
            var items = Tree();
            var adapter = new Adapter();
            var controller = Create(adapter, items);
            // "a/b2/" matches A and B2 ignoring case, and the trailing separator adds no step. The
            // stored path uses the items' own texts, "A/B2".
            controller.SelectPath("a/b2/", "/");
            Assert.Same(items[0].Children.Last(), controller.SelectedNode.Item);
            Assert.Equal("A/B2", SelectedPath(controller));
            // A path with an unknown step selects nothing at all rather than stopping at A.
            controller.SelectPath("A/x", "/");
            Assert.True(controller.IsEmptySelection);
            // The adapter's answer wins over text matching: "A" gives D's node even though D's
            // text is "D".
            adapter.Query = path => new object[] { items[1] };
            Assert.Same(items[1], controller.FindPath("A", "/").Item);
        }

        [Fact]
        public void NavigateOffersChildrenFilteredByPrefix() {
            var controller = Create(new Adapter(), Tree());
            // A trailing separator lists every child of A.
            Assert.Equal(new[] { "A/b1", "A/B2" }, controller.Navigate("A/", "/").Select(x => x.Path));
            // Without a trailing separator, the last step filters A's children by the prefix "b2",
            // ignoring case, so b1 drops out.
            Assert.Equal(new[] { "A/B2" }, controller.Navigate("a/b2", "/").Select(x => x.Path));
            Assert.Equal(new[] { "D" }, controller.Navigate("d", "/").Select(x => x.Text));
            // An unknown step before the separator gives null, not an empty list.
            Assert.Null(controller.Navigate("Z/", "/"));
        }

        [Fact]
        public void SourceChangesRebuildTreeAfterLastEndDataInit() {
            var items = new ObservableCollection<Item>(Tree());
            var controller = Create(new Adapter(), items);
            controller.SelectItem(items[1]);
            var root = controller.RootNode;
            // The collection change gives a new root node instance. The selection is found again
            // by item, so it still points at D.
            items.Add(new Item("E"));
            Assert.NotSame(root, controller.RootNode);
            Assert.Equal(new[] { "A", "D", "E" }, Texts(controller.RootNode.ChildNodes));
            Assert.Same(items[1], controller.SelectedNode.Item);

            root = controller.RootNode;
            controller.BeginDataInit();
            // Calls nest: the rebuild waits for the EndDataInit that matches the first
            // BeginDataInit.
            controller.BeginDataInit();
            controller.Source = new[] { new Item("F") };
            controller.EndDataInit();
            // The first EndDataInit still has one level open, so the old tree stays.
            Assert.Same(root, controller.RootNode);
            controller.EndDataInit();
            Assert.Equal(new[] { "F" }, Texts(controller.RootNode.ChildNodes));
        }

        [Fact]
        public void AdapterChangeSwitchesProviderAndKeepsSelection() {
            var items = Tree();
            var adapter = new Adapter { ChildMember = null };
            var controller = Create(adapter, items);
            controller.SelectItem(items[0]);
            // Switching from a plain list to the child member rebuilds the tree, yet the test
            // expects A to stay selected.
            adapter.ChildMember = "Children";
            Assert.Equal(new[] { "b1", "B2" }, Texts(controller.RootNode.ChildNodes[0].ChildNodes));
            Assert.Same(items[0], controller.SelectedNode.Item);
        }

        [Fact]
        public void AdapterChangeWithinDataInitTakesNewSource() {
            var adapter = new Adapter();
            var controller = Create(adapter, Tree());
            controller.BeginDataInit();
            controller.Source = Tree().Take(1);
            // Both changes fall inside data init. After EndDataInit the tree must show the new
            // one-item source with the plain-list provider, so neither change is lost.
            adapter.ChildMember = null;
            controller.EndDataInit();
            Assert.Equal(new[] { "A" }, Texts(controller.RootNode.ChildNodes));
            Assert.Empty(controller.RootNode.ChildNodes[0].ChildNodes);
        }

        [Fact]
        public void EmptyNodeShowsEmptySelectionText() {
            var controller = Create(new Adapter(), Tree());
            controller.EmptySelectionText = "none";
            Assert.Equal("none", controller.SelectedNode.Text);
            var raised = new List<string>();
            // The handler goes on the empty node that is current before the change, so the
            // assertions show the same node is updated rather than replaced.
            controller.SelectedNode.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            controller.EmptySelectionText = "empty";
            // Exactly one notification, named "Text".
            Assert.Equal(new[] { "Text" }, raised);
            Assert.Equal("empty", controller.SelectedNode.Text);
        }

        [Fact]
        public void ItemPropertyChangeUpdatesNodeOrRefreshesTree() {
            var items = Tree();
            var controller = Create(new Adapter(), items);
            var node = controller.RootNode.ChildNodes[1];
            var raised = new List<string>();
            node.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            // A Name change only raises "Text" on the existing node. That node keeps its identity
            // and its text reads the new name.
            items[1].Name = "X";
            Assert.Equal(new[] { "Text" }, raised);
            Assert.Equal("X", node.Text);
            items[1].Children = new[] { new Item("n") };
            // ChildNodes is cached on each node, so the test reads D again through RootNode after
            // the Children change to see the refreshed children.
            Assert.Equal(new[] { "n" }, Texts(controller.RootNode.ChildNodes[1].ChildNodes));
        }
    }
}
