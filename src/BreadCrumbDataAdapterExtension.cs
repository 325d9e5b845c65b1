/*
 * Reads breadcrumb item data through an adapter. Image and text come first from the adapter's
 * custom hook, then from the member path the adapter names, read with PropertyDescriptorHelper and
 * converted by a per-call function. The children accessor is chosen from the adapter's settings at
 * the moment it is built, so it does not follow later changes to those settings.
 */
namespace DevExpress.Xpf.Controls.Internal {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;
    using DevExpress.Mvvm.Native;
    using DevExpress.Xpf.Editors;

    public static class BreadCrumbDataAdapterExtension {
        public static ImageSource GetImage(this IBreadcrumbDataAdapter dataAdapter, object item) {
            return dataAdapter.GetCustomImage(item) ?? GetMemberValue(item, dataAdapter.ImageMember, ImageEditStrategy.GetImageFromData);
        }

        /// <summary>
        /// A non-null custom text wins. With no DisplayMember the item's own ToString is used;
        /// otherwise the member value's ToString is used, and it is null when the member can't be
        /// read.
        /// </summary>
        public static string GetDisplayText(this IBreadcrumbDataAdapter dataAdapter, object item) {
            var customText = dataAdapter.GetCustomDisplayText(item);
            if(customText != null)
                return customText;
            if(dataAdapter.DisplayMember == null)
                return item.ToString();
            return GetMemberValue(item, dataAdapter.DisplayMember, value => value?.ToString());
        }

        public static bool? HasChildren(this IBreadcrumbDataAdapter dataAdapter, object item) {
            return GetMemberValue(item, dataAdapter.HasChildMember, value => value as bool?);
        }

        /// <summary>
        /// When the lookup fails, Match returns the fallback default(T), which is null for string,
        /// bool? and ImageSource. Callers therefore see a missing member the same way as a null
        /// value.
        /// </summary>
        static T GetMemberValue<T>(object item, string memberPath, Func<object, T> getValue) {
            var value = PropertyDescriptorHelper.TryGetMemberValue(item, memberPath);
            return value.Match(getValue, default(T));
        }

        /// <summary>
        /// ChildSelector takes precedence over ChildMember. Every branch turns a null result into
        /// an empty array, so callers never enumerate null.
        /// </summary>
        public static HierarchyChildrenAccessor GetHierarchyChildrenAccessor(this IBreadcrumbDataAdapter dataAdapter) {
            if(dataAdapter.ChildSelector != null)
                return new HierarchyChildrenAccessor((item) => dataAdapter.ChildSelector.SelectChildren(item) ?? EmptyArray<object>.Instance);
            if(dataAdapter.ChildMember != null) {
                return new HierarchyChildrenAccessor((item) => {
                    var children = GetMemberValue(item, dataAdapter.ChildMember, value => (value as IEnumerable)?.Cast<object>());
                    return children ?? EmptyArray<object>.Instance;
                });
            }

            return new HierarchyChildrenAccessor((item) => EmptyArray<object>.Instance);
        }
    }
}
