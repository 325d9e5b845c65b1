// Stand-in for the outside MVVM helper namespace that the library imports: only the members that
// the library calls, written from those calls.
namespace DevExpress.Mvvm.Native {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;

    public static class SetPropertyHelper {
        public static void Set<T>(ref T field, T value, Action changed) {
            if(Equals(field, value))
                return;
            field = value;
            changed();
        }
    }

    public static class EmptyArray<T> {
        public static readonly T[] Instance = new T[0];
    }

    public static class PropertyDescriptorHelper {
        public static MemberValue TryGetMemberValue(object item, string memberPath) {
            if(item == null || memberPath == null)
                return new MemberValue();
            var value = item;
            foreach(var name in memberPath.Split('.')) {
                var property = value == null ? null : TypeDescriptor.GetProperties(value)[name];
                if(property == null)
                    return new MemberValue();
                value = property.GetValue(value);
            }
            return new MemberValue(value);
        }
    }

    /// <summary>
    /// A member value, or none when the member could not be read.
    /// </summary>
    public struct MemberValue {
        readonly object value;
        readonly bool hasValue;

        public MemberValue(object value) {
            this.value = value;
            hasValue = true;
        }

        public T Match<T>(Func<object, T> some, T none) {
            return hasValue ? some(value) : none;
        }

        public object GetValueOrDefault(object defaultValue) {
            return hasValue ? value : defaultValue;
        }
    }

    public static class MayBe {
        public static TResult With<TInput, TResult>(this TInput input, Func<TInput, TResult> evaluator) where TInput : class where TResult : class {
            return input == null ? null : evaluator(input);
        }
    }

    public static class DictionaryExtensions {
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create) {
            TValue value;
            if(!dictionary.TryGetValue(key, out value))
                dictionary[key] = value = create();
            return value;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) {
            TValue value;
            dictionary.TryGetValue(key, out value);
            return value;
        }
    }

    public static class LinqExtensions {
        public static IEnumerable<T> Unfold<T>(T seed, Func<T, T> next, Func<T, bool> stop) {
            for(var current = seed; !stop(current); current = next(current))
                yield return current;
        }

        public static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) {
            // Only a strictly larger key replaces the best so far, so the first of equals wins.
            return source.Aggregate((best, x) => Comparer<TKey>.Default.Compare(keySelector(x), keySelector(best)) > 0 ? x : best);
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action) {
            foreach(var item in source)
                action(item);
        }

        public static T[] YieldIfNotNullToArray<T>(this T item) where T : class {
            return item == null ? EmptyArray<T>.Instance : new[] { item };
        }

        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> source) {
            return new ReadOnlyCollection<T>(source.ToList());
        }
    }
}
