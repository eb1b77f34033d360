using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Reflection;

public static class GeneralExtensions
{
    /// <summary>
    /// Clonar colección. Solo funciona para los tipos que implementan la interfaz ICloneable
    /// </summary>
    public static ObservableCollection<T> CloneItems<T>(this ObservableCollection<T> lista)
    {
        // The check is made on the declared type T. The double cast through object lets Clone's
        // object result be converted back to T. Null items stay null.
        if (typeof(ICloneable).IsAssignableFrom(typeof(T)))
        {
            return new ObservableCollection<T>(lista.Select(p => (T)(object)((ICloneable)p)?.Clone()));
        }
        // When T is not ICloneable, the new collection shares the same item references.
        return new ObservableCollection<T>(lista);
    }

    /// <summary>
    /// Copiar los valores de las propiedades para misma clase
    /// </summary>
    public static void CopyProperties<T>(this T i, T objeto)
    {
        // Properties come from the runtime type of the source object, and only those that can be
        // both read and written are copied.
        foreach (var prop in objeto.GetType().GetProperties().Where(x => x.CanRead && x.CanWrite))
            prop.SetValue(i, prop.GetValue(objeto));
    }

    /// <summary>
    /// After this call the list holds exactly the new values in order, and the same list instance
    /// is kept. Example: [a,b,c] overwritten with [x,y] becomes [x,y]. [a] overwritten with [x,y]
    /// becomes [x,y].
    /// </summary>
    public static void OverwriteWith<T>(this IList<T> objetoGuardado, IEnumerable<T> nuevosValores)
    {
        int index = 0;
        using (var iter = nuevosValores.GetEnumerator())
            while (iter.MoveNext())
            {
                T i = iter.Current;
                if (index >= objetoGuardado.Count)
                    objetoGuardado.Insert(index++, i);
                else
                    objetoGuardado[index++] = i;
            }
        // Trailing items past the last written index are removed from the end backwards, so the
        // indices still to be removed stay valid.
        for (int n = objetoGuardado.Count - 1; n >= index; n--)
            objetoGuardado.RemoveAt(n);
    }

    /// <summary>
    /// Adds the item unless it is null.
    /// </summary>
    public static void AddNotNull<T>(this IList<T> list, T? item)
    {
        if (item != null)
            list.Add(item);
    }

    public static void AddRange<T>(this ObservableCollection<T> lista, IEnumerable<T> nuevosValores)
    {
        foreach (var p in nuevosValores)
            lista.Add(p);
    }

    /// <summary>
    /// Inserting the reversed sequence at one fixed position leaves the new values in their
    /// original order. Example: inserting [a,b] at 0 into [z] gives [a,b,z].
    /// </summary>
    public static void InsertRangeReversed<T>(this ObservableCollection<T> lista, int posicion, IEnumerable<T> nuevosValores)
    {
        foreach (var p in nuevosValores.Reverse())
            lista.Insert(posicion, p);
    }


    public static DateTime TruncateToSeconds(this DateTime d)
    {
        return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Kind);
    }

    public static DateTime WithKind(this DateTime fecha)
    {
        // The ticks are kept and only the Kind changes, so the clock value is not shifted.
        return DateTime.SpecifyKind(fecha, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Interpolating a DateTime formats it with the current culture, not the fixed culture used
    /// elsewhere in this class.
    /// </summary>
    public static string FormatTimestamp(this DateTime date, bool semicolon = true)
    {
        if (semicolon)
            return $"'{date}'";
        return $"{date}";
    }

    public static bool IsSameInstant(this DateTime a, DateTime b)
    {
        // ConvertTimeToUtc treats Local and Unspecified values as local time, so two Unspecified
        // values compare by their local-time meaning.
        return TimeZoneInfo.ConvertTimeToUtc(a) == TimeZoneInfo.ConvertTimeToUtc(b);
    }

    /// <param name="list">This</param>
    /// <param name="gen">Generate element</param>
    /// <param name="quantity">Number of elements</param>
    public static void FillTo<T>(this IList<T> list, Func<T> gen, int quantity = 1)
    {
        // Items are only added, never removed. A list already at or above quantity is left
        // unchanged.
        while (list.Count < quantity)
            list.Add(gen.Invoke());
    }

    /// <param name="list">This</param>
    /// <param name="func">Func for comparer if exist elements</param>
    public static IEnumerable<T> DistinctWith<T>(this IEnumerable<T> list, Func<T, T, bool> func)
    {
        List<T> lines = new List<T>();
        using (var iter = list.GetEnumerator())
            while (iter.MoveNext())
            {
                T i = iter.Current;
                if (lines.All(p => !func(p, i)))
                    lines.Add(i);
            }
        return lines;
    }

    /// <summary>
    /// Exclude elements
    /// </summary>
    /// <param name="list">This</param>
    /// <param name="elements">Elements for remove</param>
    public static void RemoveRange<T>(this IList<T> list, IList<T> elements)
    {
        using (var iter = elements.GetEnumerator())
            while (iter.MoveNext())
            {
                T i = iter.Current;
                list.Remove(i);
            }
    }

    /// <summary>
    /// Convert stream to byte[]
    /// </summary>
    /// <param name="stream">This</param>
    /// <returns></returns>
    public static byte[] ToByteArray(this Stream stream)
    {
        using (var copy = new MemoryStream())
        {
            // Copying starts at the stream's current position, not necessarily at its beginning.
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    /// <summary>
    /// Проверка двух double на равенство с точностью
    /// </summary>
    /// <param name="a">Первое число</param>
    /// <param name="b">Второе число</param>
    /// <param name="accuracy">Точность</param>
    /// <returns>Равны или нет</returns>
    public static bool Equals(this double a, double b, double accuracy = double.Epsilon)
    {
        return Math.Abs(a - b) < accuracy;
    }

    /// <param name="equalsList">This</param>
    /// <param name="equalsWithList">List for compare</param>
    public static bool HasMissingItem<T>(this IEnumerable<T> equalsList, IEnumerable<T> equalsWithList)
    {
        using (var iter = equalsWithList.GetEnumerator())
            while (iter.MoveNext())
            {
                T i = iter.Current;
                if (!equalsList.Contains(i))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Объединить с масивом 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="list"></param>
    /// <param name="a"></param>
    /// <returns></returns>
    public static IEnumerable<T> UnionWith<T>(this IEnumerable<T> list, params T[] a)
    {
        return list.Union(a);
    }

    /// <summary>
    /// Исключить 
    /// </summary>
    public static IEnumerable<T> ExceptWith<T>(this IEnumerable<T> list, params T[] a)
    {
        return Enumerable.Except(list, a);
    }

    /// <summary>
    /// Возвращает все элементы, кроме последнего. Или пустой список если элементов нет
    /// </summary>
    public static IEnumerable<T> WithoutLast<T>(this IEnumerable<T> list)
    {
        // The input is enumerated twice: once by Count and once by Take. An empty input yields an
        // empty sequence.
        return list.Take(Math.Max(list.Count() - 1, 0));
    }

    /// <summary>
    /// First element or default
    /// </summary>
    /// <typeparam name="T">Any type</typeparam>
    /// <param name="a">List of elements</param>
    /// <returns>Default or First element</returns>
    public static T FirstOrDefault<T>(this IEnumerable<T> a)
    {
        if (!a.Any())
            return default(T);
        else
            return a.First();
    }

    /// <summary>
    /// String to Boolean
    /// </summary>
    /// <param name="s">This</param>
    public static bool ToBoolean(this string s)
    {
        return Convert.ToBoolean(s, ci);
    }

    /// <summary>
    /// String to Int
    /// </summary>
    /// <param name="s">This</param>
    public static int ToInt32(this string s)
    {
        return Convert.ToInt32(s, ci);
    }

    public static int ParseInteger(this string s)
    {
        return int.Parse(s, ci);
    }

    /// <summary>
    /// String to Long
    /// </summary>
    /// <param name="s">This</param>
    public static long ToInt64(this string s)
    {
        return Convert.ToInt64(s, ci);
    }

    /// <summary>
    /// String to ULong
    /// </summary>
    /// <param name="s">This</param>
    public static ulong ToUInt64(this string s)
    {
        return Convert.ToUInt64(s, ci);
    }

    /// <summary>
    /// String to Double
    /// </summary>
    /// <param name="s">This</param>
    public static double ToDouble(this string s)
    {
        return Convert.ToDouble(s, ci);
    }

    public static double ParseDouble(this string s)
    {
        return double.Parse(s, ci);
    }

    /// <summary>
    /// String to Decimal
    /// </summary>
    /// <param name="s">This</param>
    public static decimal ToDecimal(this string s)
    {
        return Convert.ToDecimal(s, ci);
    }

    /// <summary>
    /// Boolean to String
    /// </summary>
    /// <param name="b">This</param>
    public static string BoolToString(this bool b)
    {
        return b.ToString(ci);
    }

    /// <summary>
    /// Short to String
    /// </summary>
    /// <param name="s">This</param>
    public static string Int16ToString(this short s)
    {
        return s.ToString(ci);
    }

    /// <summary>
    /// Integer to String
    /// </summary>
    /// <param name="i">This</param>
    public static string Int32ToString(this int i)
    {
        return i.ToString(ci);
    }

    /// <summary>
    /// Long to String
    /// </summary>
    /// <param name="l">This</param>
    public static string Int64ToString(this long l)
    {
        return l.ToString(ci);
    }

    /// <summary>
    /// Float to String
    /// </summary>
    /// <param name="f">This</param>
    public static string SingleToString(this float f)
    {
        return f.ToString(ci);
    }

    /// <summary>
    /// Double to String
    /// </summary>
    /// <param name="d">This</param>
    public static string DoubleToString(this double d)
    {
        return d.ToString(ci);
    }

    /// <summary>
    /// Decimal to String
    /// </summary>
    /// <param name="d">This</param>
    public static string DecimalToString(this decimal d)
    {
        return d.ToString(ci);
    }

    /// <param name="s">This</param>
    public static string ToStringInvariant(this string s)
    {
        return s.ToString(ci);
    }

    /// <summary>
    /// Full-width letters, digits and symbols become their half-width forms (NFKC).
    /// </summary>
    public static string NormalizeHalfwidth(this string s)
    {
        return s.Normalize(System.Text.NormalizationForm.FormKC);
    }

    public static char ToUpperInvariant(this char c)
    {
        return char.ToUpper(c, ci);
    }

    public static string ConvertCulture(this string c)
    {
        return c.ToUpper(ci);
    }

    public static char ToLowerInvariant(this char c)
    {
        return char.ToLower(c, ci);
    }

    /// <param name="dict">This</param>
    /// <param name="key">Key</param>
    /// <param name="value">Value</param>
    public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue value)
    {
        if (dict.TryGetValue(key, out var val))
            return val;
        return value;
    }

    /// <summary>
    /// Добавить обьект если не существует
    /// </summary>
    /// <param name="dict">This</param>
    /// <param name="key">Key</param>
    /// <param name="value">Value</param>
    public static bool TryAddValue<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue value)
    {
        // This returns false and leaves the existing value untouched when the key is already
        // present.
        if (dict.ContainsKey(key))
            return false;
        dict.Add(key, value);
        return true;
    }

    /// <summary>
    /// The list must already be sorted by the same comparer. On a miss this returns the bitwise
    /// complement of the insertion point. Example: [1,3,5] searching 4 ends with lower = 2 and
    /// returns -3; ~(-3) is 2.
    /// </summary>
    public static int BinarySearch<T>(this IList<T> list, T value, IComparer<T> comp = null)
    {
        if (list == null) throw new ArgumentNullException(nameof(list));
        comp = (comp ?? Comparer<T>.Default);
        int lower = 0;
        int upper = list.Count - 1;
        while (lower <= upper)
        {
            // Computing the midpoint this way keeps lower + upper from overflowing on very large
            // lists.
            int middle = lower + (upper - lower) / 2;
            int comparisonResult = comp.Compare(value, list[middle]);
            if (comparisonResult == 0)
                return middle;
            else if (comparisonResult < 0)
                upper = middle - 1;
            else
                lower = middle + 1;
        }
        return ~lower;
    }

    /// <summary>
    /// Each batch is copied with ToList before being yielded, because the same buffer is cleared
    /// and reused. The final batch may be shorter than size. The method runs lazily, so no work
    /// happens until the result is enumerated.
    /// </summary>
    public static IEnumerable<IList<T>> Batch<T>(this IEnumerable<T> list, int size)
    {
        // A negative size makes the List constructor throw once enumeration begins.
        var batch = new List<T>(size);
        foreach (var i in list)
        {
            batch.Add(i);
            if (batch.Count == size)
            {
                yield return batch.ToList();
                batch.Clear();
            }
        }
        if (batch.Any())
            yield return batch.ToList();
    }

    /// <param name="a"></param>
    /// <param name="b"></param>
    public static bool HasFlag(this Enum a, Enum b)
    {
        // The call below binds to the instance method Enum.HasFlag, because C# prefers an instance
        // method over an extension, so this does not recurse. Null arguments and mismatched enum
        // types are rejected before any comparison.
        if (a == null) throw new ArgumentNullException(nameof(a));
        if (b == null) throw new ArgumentNullException(nameof(b));
        if (a.GetType() != b.GetType())
            throw new ArgumentException();

        if (a.GetType().IsDefined(typeof(FlagsAttribute), false))
        {
            if (a.HasFlag(b))
                return true;

            // For [Flags] enums any shared bit counts, not only all bits of b. Example: a =
            // 0b0110, b = 0b0011 gives 0b0010 > 0, so the result is true even though Enum.HasFlag
            // says false.
            var aValue = Convert.ToUInt64(a);
            var bValue = Convert.ToUInt64(b);

            return (aValue & bValue) > 0;
        }

        return a.HasFlag(b);
    }

    public static bool TryPop<T>(this Stack<T> stack, out T item)
    {
        // An empty stack returns false with default(T) instead of throwing.
        if (stack.Any())
        {
            item = stack.Pop();
            return true;
        }
        item = default(T);
        return false;
    }

    public static bool TryDequeue<T>(this Queue<T> queue, out T item)
    {
        // An empty queue returns false with default(T) instead of throwing.
        if (queue.Any())
        {
            item = queue.Dequeue();
            return true;
        }
        item = default(T);
        return false;
    }

    /// <summary>
    /// A fixed en-US culture keeps parsing and formatting the same on every machine. Example: "1.5"
    /// parses as one and a half regardless of the user's regional settings.
    /// </summary>
    static CultureInfo ci = new CultureInfo("en-US");

    public static bool IsSuccessful(this Task task)
    {
        // This is true only for a task that ran to completion. Faulted, canceled and still-running
        // tasks all give false.
        if (task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
            return true;
        return false;
    }

    /// <summary>
    /// Distinct enumerator
    /// </summary>
    public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> enumerable, Func<TSource, TKey> func, IEqualityComparer<TKey> comp = null)
    {
        if (enumerable == null) throw new ArgumentNullException(nameof(enumerable));
        if (func == null) throw new ArgumentNullException(nameof(func));
        HashSet<TKey> hash = new HashSet<TKey>(comp);
        foreach (var i in enumerable)
            if (hash.Add(func(i)))
                yield return i;
    }
}
