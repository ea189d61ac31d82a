/*
 * Shared helpers: logging that prints through Godot and raises ERootEvent.LogMessage, delay
 * helpers, lazy sequence operators, and reflection scans for types and methods that carry an
 * attribute.
 */
using System.Reflection;
using Godot;

namespace Utils;

public static class Extensions
{
    /// <summary>
    /// Add a debug log and invoke ERootEvent.LogMessage
    /// </summary>
    public static void AddLog(string format, params object[] what)
    {
        // The format goes through string.Format, so literal braces must be doubled; the
        // single-string overload below prints text as it is.
        var str = string.Format(format, what);
        GD.Print(str);
        Essential.Event.Invoke(Essential.ERootEvent.LogMessage, str);
    }
    /// <summary>
    /// Add a debug log and invoke ERootEvent.LogMessage
    /// </summary>
    public static void AddLog(string msg)
    {
        GD.Print(msg);
        Essential.Event.Invoke(Essential.ERootEvent.LogMessage, msg);
    }
    public static Task Wait(int timeMs)
    {
        return Task.Delay(new TimeSpan(0, 0, 0, 0, timeMs));
    }
    /// <summary>
    /// async void, so callers cannot await it, and an exception thrown by action never reaches
    /// them.
    /// </summary>
    public static async void Wait(int timeMs, Action? action = null)
    {
        await Wait(timeMs);
        action?.Invoke();
    }

    /// <summary>
    /// Lazy: callback runs only as the result is enumerated, and runs again on each new
    /// enumeration.
    /// </summary>
    public static IEnumerable<U> Map<T, U>(this IEnumerable<T> list, Func<T, U> callback)
    {
        foreach (T t in list)
        {
            yield return callback(t);
        }
    }

    public static IEnumerable<T> Filter<T>(this IEnumerable<T> list, Func<T, bool> callback)
    {
        foreach (T t in list)
        {
            if (callback(t))
            {
                yield return t;
            }
        }
    }

    /// <summary>
    /// callback receives the element first and the accumulator second. Example: Reduce((x, acc)
    /// =&gt; x + acc, 0) over 1, 2, 3 gives 6.
    /// </summary>
    public static U Reduce<T, U>(this IEnumerable<T> list, Func<T, U, U> callback, U initial = default!)
    {
        var lastResult = initial;
        foreach (T t in list)
        {
            lastResult = callback(t, lastResult);
        }
        return lastResult;
    }

    public static T? Find<T>(this IEnumerable<T> list, Func<T, bool> callback)
        where T : class
    {
        foreach (T t in list)
        {
            if (callback(t))
            {
                return t;
            }
        }
        return null;
    }

    /// <summary>
    /// Walks the whole sequence. An empty one gives default, which can't be told apart from a last
    /// element that equals default.
    /// </summary>
    public static T? Last<T>(this IEnumerable<T> list)
    {
        using var enumerator = list.GetEnumerator();
        T? last = default;
        while (enumerator.MoveNext())
        {
            last = enumerator.Current;
        }
        return last;
    }

    /// <summary>
    /// Returns the first element, or default when the sequence is empty.
    /// </summary>
    public static T? First<T>(this IEnumerable<T> list)
    {
        foreach (T t in list)
        {
            return t;
        }
        return default;
    }

    public static IEnumerable<Type> GetTypesWithAttribute<T>(this Assembly assembly)
        where T : Attribute
    {
        foreach (Type t in assembly.GetTypes())
        {
            if (t.GetCustomAttributes<T>().Any())
                yield return t;
        }
    }

    public static IEnumerable<MethodInfo> GetMethodsWithAttribute<T>(this Assembly assembly)
         where T : Attribute
    {
        foreach (var type in assembly.GetTypes())
        {
            // GetMethods returns only public methods, so attributes on non-public methods are not
            // found.
            foreach (var m in type.GetMethods())
            {
                if (m.GetCustomAttributes<T>().Any())
                    yield return m;
            }
        }
    }
}
