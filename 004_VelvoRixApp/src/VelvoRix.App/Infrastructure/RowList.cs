using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace VelvoRix.App.Infrastructure
{
    /// <summary>
    /// Список строк для сетки: обновляется по ключу поштучно, без сброса, чтобы не терялись
    /// прокрутка и выделение.
    /// </summary>
    public sealed class RowList<T> : ObservableCollection<T>
    {
        /// <summary>Предел поштучных правок, после которого список пересоздаётся целиком.</summary>
        private static int Limit(int count) => Math.Max(24, count / 3);

        /// <summary>Приводит список к новому, не сбрасывая записи.</summary>
        /// <remarks>
        /// Строки убираются, вставляются и переставляются по одному; при повторе ключа или
        /// слишком большом числе правок список пересоздаётся одним сбросом.
        /// </remarks>
        public void Sync(IEnumerable<T> fresh, Func<T, object> key)
        {
            IReadOnlyList<T> items = fresh as IReadOnlyList<T> ?? fresh.ToList();
            if (Count == 0 || items.Count == 0)
            {
                if (Count != 0 || items.Count != 0) { Reset(items); }
                return;
            }
            var keys = new object[items.Count];
            var has = new HashSet<object>();
            for (var i = 0; i < items.Count; i++)
            {
                if (!has.Add(keys[i] = key(items[i]))) { Reset(items); return; }
            }
            var changed = 0;
            var limit = Limit(items.Count);
            for (var i = Count - 1; i >= 0; i--)
            {
                if (!has.Contains(key(this[i])))
                {
                    if (++changed > limit) { Reset(items); return; }
                    RemoveAt(i);
                }
            }
            for (var i = 0; i < items.Count; i++)
            {
                if (i >= Count || !Equals(key(this[i]), keys[i]))
                {
                    var at = -1;
                    for (var j = i + 1; j < Count; j++) { if (Equals(key(this[j]), keys[i])) { at = j; break; } }
                    if (++changed > limit) { Reset(items); return; }
                    if (at < 0) { Insert(i, items[i]); }
                    else { Move(at, i); }
                }
                if (!Rows.Same(this[i], items[i])) { if (++changed > limit) { Reset(items); return; } this[i] = items[i]; }
            }
            while (Count > items.Count) { RemoveAt(Count - 1); }
        }

        /// <summary>Заменяет содержимое, показывая один сброс вместо удаления и вставок по строке.</summary>
        public void Reset(IEnumerable<T> items)
        {
            Items.Clear();
            foreach (var item in items) { Items.Add(item); }
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
