/*
 * Process-wide event bus keyed by enum values, with handlers stored as untyped delegates and
 * called by reflection. Each enum type gets its own static map through the generic Impl<T>, so
 * equal numeric values of different enums never share handlers. Once and Until are built from
 * Subscribe and Unsubscribe. They rely on Invoke iterating a snapshot, so handlers can remove
 * themselves mid-call.
 */
using System.Reflection;

namespace Essential;

public enum ERootEvent
{
    Tick,
    LogMessage,
    BridgeMessage
}

public static class Event
{
    private static class Impl<T>
        where T : Enum
    {
        /// <summary>
        /// One HashSet per key, so subscribing an equal delegate twice stores it once, and the
        /// order in which handlers run is not guaranteed.
        /// </summary>
        private static readonly Dictionary<T, HashSet<System.Delegate>> map = new ();
        public static void Clear()
        {
            map.Clear();
        }
        public static void Unsubscribe(T key, System.Delegate record)
        {
            if (!map.TryGetValue(key, out var set))
                return;
            set.Remove(record);
        }

        public static void Invoke(T key, params object[] args)
        {
            if (!map.TryGetValue(key, out var set))
                return;
            // Copying to an array lets handlers subscribe or unsubscribe during the loop without
            // breaking enumeration.
            foreach (var func in set.ToArray())
            {
                if (func == null)                     
                    continue;
                var funcParams = func.Method.GetParameters();
                var funcParamCount = funcParams.Length;
                // Handlers that need more parameters than were passed are skipped silently.
                if(funcParamCount > args.Length)
                    continue;

                var lastEl = funcParams.LastOrDefault();
                
                // A params-array handler gets the whole args array as its single argument; other
                // handlers get the leading args. Example: Invoke(k, 1, 2, 3) calls () => ... with
                // nothing and (int i) => ... with 1.
                if( lastEl?.GetCustomAttribute<ParamArrayAttribute>() != null)
                    func.DynamicInvoke(new object[]{args});
                else
                    func.DynamicInvoke(args[..funcParamCount]);
            }
        }

        public static void Once(T key, System.Delegate action)
        {
            System.Action? remover = null;
            // The remover drops itself and the action. Because Invoke works on a snapshot, the
            // action still runs in that same call, whatever order the set yields.
            remover = () =>
            {
                Unsubscribe(key, remover!);
                Unsubscribe(key, action);
            };
            Subscribe(key,  action);
            Subscribe(key, remover);
        }

        public static Task Until(T key)
        {
            var t = new TaskCompletionSource();
            // The lambda takes no parameters, so it fires on the next Invoke of key with any
            // arguments.
            Once(key, () => { t.TrySetResult(); });
            return t.Task;
        }

        public static System.Delegate Subscribe(T key, System.Delegate action)
        {
            if (map.TryGetValue(key, out var v))
            {
                v.Add(action);
                // Returns the same delegate so callers can keep it as the token for Unsubscribe.
                return action;
            }

            map.Add(key, new () { action });
            return action;
        }
    }

    /// <summary>
    /// Invoke event
    /// </summary>
    /// <param name="key">enum name</param>
    /// <param name="args">supposing we have arg1..argn, two forms:
    ///1. Action(arg1..argn) 
    ///2. Action(args)
    /// </param>
    /// <typeparam name="T">enum type</typeparam>
    public static void Invoke<T>(T key, params object[] args) where T : Enum
    {
        Impl<T>.Invoke(key, args);
    }

    public static System.Delegate? Subscribe<T>(T key, System.Delegate action) where T : Enum
    {
        return Impl<T>.Subscribe(key, action);
    }
    public static void Unsubscribe<T>(T key, System.Delegate record) where T : Enum
    {
        Impl<T>.Unsubscribe(key, record);
    }
    public static void Clear<T>() where T : Enum
    {
        Impl<T>.Clear();
    }
    
    /// <summary>
    /// Listen an event once
    /// </summary>
    public static void Once<T>(T key, System.Delegate action) where T : Enum
    {
        Impl<T>.Once(key, action);
    }

    /// <summary>
    /// Sleep current routine until receive one specific event
    /// </summary>
    public static Task Until<T>(T key) where T : Enum
    {
        return Impl<T>.Until(key);
    }
}
