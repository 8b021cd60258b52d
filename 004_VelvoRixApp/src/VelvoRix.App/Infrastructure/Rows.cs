/*
 * Decides whether a freshly loaded row is indistinguishable from the one shown last time, so
 * callers can keep the old instance. Same compares simple values by Equals, brushes by colour and
 * opacity, and byte arrays by content. Freezables, delegates, commands and observable collections
 * match only when they are the same reference. Sequences are compared item by item, and other
 * objects property by property down to MaxDepth. Property getters are compiled once per type and
 * cached in a concurrent dictionary. On EntityBase types, collection properties compare their
 * entity items only by Id and Version.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace VelvoRix.App.Infrastructure
{
    /// <summary>Сличает строку с той же строкой за прошлый показ.</summary>
    public static class Rows
    {
        /// <summary>Глубина обхода свойств.</summary>
        private const int MaxDepth = 4;

        /// <summary>Свойства по типам, собранные один раз за процесс.</summary>
        private static readonly ConcurrentDictionary<Type, Property[]> Properties = new();

        /// <summary>Возвращает свойства типа: значения и признак списка записей.</summary>
        private static Property[] Of(Type type) => Properties.GetOrAdd(type, static t =>
        {
            // Only properties declared on EntityBase-derived types can be flagged as entity
            // collections, so this check runs once per type, not once per property.
            var entity = typeof(VelvoRix.Data.Entities.EntityBase).IsAssignableFrom(t);
            return t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(static p => p.CanRead && p.GetIndexParameters().Length == 0
                    && p.GetMethod is { IsStatic: false } && p.Name != "EqualityContract")
                .Select(p =>
                {
                    var instance = System.Linq.Expressions.Expression.Parameter(typeof(object));
                    // Builds a delegate that casts the object to the declaring type, reads the
                    // property and boxes the result. Comparisons then call this delegate instead
                    // of reflecting on every read.
                    var get = System.Linq.Expressions.Expression
                        .Lambda<Func<object, object?>>(
                            System.Linq.Expressions.Expression.Convert(
                                System.Linq.Expressions.Expression.Property(
                                    System.Linq.Expressions.Expression.Convert(instance, t), p), typeof(object)),
                            instance)
                        .Compile();
                    // String is excluded because it is itself IEnumerable. For example, a string
                    // Name stays a plain value, while a List property on an entity compares its
                    // entities only by Id and Version.
                    var collection = entity && p.PropertyType != typeof(string)
                        && typeof(IEnumerable).IsAssignableFrom(p.PropertyType);
                    return new Property(get, collection);
                })
                .ToArray();
        });

        /// <summary>Выдаёт старый список, если он неотличим от нового.</summary>
        public static List<T> Keep<T>(List<T> old, List<T> fresh) => SameList(old, fresh) ? old : fresh;

        /// <summary>Выдаёт старую запись, если она неотличима от новой.</summary>
        public static T Keep<T>(T old, T fresh) where T : class => Same(old, fresh) ? old : fresh;

        /// <summary>Совпадают ли списки строк: по Same, строка за строкой.</summary>
        public static bool SameList<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
        {
            if (ReferenceEquals(a, b)) { return true; }
            if (a.Count != b.Count) { return false; }
            for (var i = 0; i < a.Count; i++)
            {
                if (!Same(a[i], b[i])) { return false; }
            }
            return true;
        }

        /// <summary>Совпадают ли записи: по значению и по свойствам вглубь.</summary>
        public static bool Same(object? a, object? b) => Same(a, b, 0);

        private static bool Same(object? a, object? b, int depth)
        {
            if (ReferenceEquals(a, b)) { return true; }
            if (a is null || b is null) { return false; }
            var type = a.GetType();
            // The exact runtime types must match, so a boxed int 1 and a boxed long 1 are
            // different.
            if (type != b.GetType()) { return false; }
            if (IsSimple(type)) { return a.Equals(b); }
            if (a is SolidColorBrush brushA)
            {
                // Кисть сравнивается по цвету и прозрачности, без обхода свойств.
                return b is SolidColorBrush brushB && brushA.Color == brushB.Color && brushA.Opacity.Equals(brushB.Opacity);
            }
            // The cast is safe because both objects are known to have the same type at this point.
            if (a is byte[] bytes) { return bytes.AsSpan().SequenceEqual((byte[])b); }
            // Identical references already returned true above, so live objects with equal content
            // still count as different.
            if (a is System.Windows.Freezable or Delegate or System.Windows.Input.ICommand or System.Collections.Specialized.INotifyCollectionChanged)
            {
                // Живые объекты не обходятся: совпадают только сами с собой.
                return false;
            }
            if (depth >= MaxDepth && a is VelvoRix.Data.Entities.EntityBase entityA && b is VelvoRix.Data.Entities.EntityBase entityB)
            {
                // На пределе глубины запись сравнивается по Id и Version.
                return entityA.Id == entityB.Id && entityA.Version == entityB.Version;
            }
            // Past the depth limit, anything that is not an entity falls back to its own Equals,
            // with no further walk.
            if (depth >= MaxDepth) { return a.Equals(b); }
            // Sequences are checked before properties, so two lists compare by their items rather
            // than by Count or Capacity.
            if (a is IEnumerable enumerableA) { return SameItems(enumerableA, (IEnumerable)b, depth + 1, keysOnly: false); }
            foreach (var p in Of(type))
            {
                object? va, vb;
                try
                {
                    // A getter that throws makes the whole pair count as different.
                    va = p.Get(a);
                    vb = p.Get(b);
                }
                catch (Exception) { return false; }    // свойство может бросить при чтении
                // Only changes to an item's Id or Version are seen inside entity collections, so
                // an edited child keeps the parent equal unless its Version changed.
                if (p.EntityCollection ? !SameItems(va as IEnumerable, vb as IEnumerable, depth + 1, keysOnly: true)
                    : !Same(va, vb, depth + 1)) { return false; }
            }
            return true;
        }

        /// <summary>Совпадают ли перечни; при keysOnly записи сравниваются по Id и Version (EntityBase).</summary>
        private static bool SameItems(IEnumerable? a, IEnumerable? b, int depth, bool keysOnly)
        {
            if (ReferenceEquals(a, b)) { return true; }
            if (a is null || b is null) { return false; }
            // Both enumerators advance in lockstep. A length mismatch returns false, and reaching
            // the end of both returns true.
            var ea = a.GetEnumerator();
            var eb = b.GetEnumerator();
            try
            {
                while (true)
                {
                    var moreA = ea.MoveNext();
                    var moreB = eb.MoveNext();
                    if (moreA != moreB) { return false; }
                    if (!moreA) { return true; }
                    // With keysOnly, items that are not EntityBase are still compared deeply
                    // through Same at the depth passed in.
                    if (keysOnly && ea.Current is VelvoRix.Data.Entities.EntityBase entA && eb.Current is VelvoRix.Data.Entities.EntityBase entB
                        ? entA.Id != entB.Id || entA.Version != entB.Version : !Same(ea.Current, eb.Current, depth)) { return false; }
                }
            }
            finally
            {
                (ea as IDisposable)?.Dispose();
                (eb as IDisposable)?.Dispose();
            }
        }

        /// <summary>Простые типы: сравниваются по Equals, без обхода свойств.</summary>
        private static bool IsSimple(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string)
            || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateOnly) || type == typeof(TimeOnly)
            || type == typeof(TimeSpan) || type == typeof(DateTimeOffset) || type == typeof(Guid);

        /// <summary>
        /// Get reads the property value from a boxed instance. EntityCollection marks properties
        /// that are compared by keys only.
        /// </summary>
        private sealed record Property(Func<object, object?> Get, bool EntityCollection);
    }
}
