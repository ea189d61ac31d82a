/*
 * Event bus tests under the EventSystem topic, run by TestRunner. Most delay their Invoke with
 * Extensions.Wait and report through a TaskCompletionSource. TrySetResult ignores every call after
 * the first, so a later timeout sets false only if nothing resolved earlier. Handlers are never
 * removed, so subscriptions from earlier tests stay on the same keys.
 */
namespace Tests;

using Essential;
using Godot;
using Utils;
using Modules.Tester;

[TestTopic("EventSystem")]
static class EventTests
{
    enum TestEnum
    {
        Test1,
        Test2,
        Test3,
        Test4,
        Test5,
        Test6
    }

    enum TestEnum2
    {
        /// <summary>
        /// Same numeric value as TestEnum.Test6, so it shows that distinct enum types keep separate
        /// handler maps.
        /// </summary>
        Test6 = (int)TestEnum.Test6,
    }

    [TestCase]
    public static Task<bool> TestSubscribe()
    {
        var ret = new TaskCompletionSource<bool>();


        Event.Subscribe(TestEnum.Test1, () => { ret.TrySetResult(true); });
        Extensions.Wait(200, () => { Event.Invoke(TestEnum.Test1, 1); });
        // Fallback that resolves false only if the 200 ms Invoke has not already resolved true.
        Extensions.Wait(250, () => { ret.TrySetResult(false); });

        return ret.Task;
    }

    [TestCase]
    public static Task<bool> TestUnsubscribe()
    {
        var ret = new TaskCompletionSource<bool>();
        Delegate v = Event.Subscribe(TestEnum.Test1, () => { ret.TrySetResult(false); });

        Event.Unsubscribe(TestEnum.Test1, v);
        

        Extensions.Wait(200, () => { Event.Invoke(TestEnum.Test1, 1); });
        Extensions.Wait(250, () => { ret.TrySetResult(true); });

        return ret.Task;
    }

    [TestCase]
    public static Task<bool> TestSubscribeMultiParam()
    {
        var ret = new TaskCompletionSource<bool>();

        var cnt = 0;

        Event.Subscribe(TestEnum.Test1, () => { cnt++; });
        // Invoke passes 1, 2, 3: the parameterless handler gets nothing and this one gets 1, so
        // both count and cnt reaches 2.
        Event.Subscribe(TestEnum.Test1, (int i) => { cnt++; });
        Extensions.Wait(200, () =>
        {
            Event.Invoke(TestEnum.Test1, 1, 2, 3);
            ret.TrySetResult(cnt == 2);
        });

        return ret.Task;
    }

    [TestCase]
    public static Task<bool> TestEventPerformence()
    {
        var ret = new TaskCompletionSource<bool>();

        int cnt = 0;
        
        Event.Subscribe(TestEnum.Test2, () =>
        {
            cnt++;
        });

        Extensions.Wait(200, () =>
        {
            // Ten million synchronous Invokes; the test passes only if every one reached the
            // handler.
            var times = 10 * 1000 * 1000;
            for (var i =0 ; i!=times; i++) 
                Event.Invoke(TestEnum.Test2, 1, 2, 3);
            ret.TrySetResult(cnt == times);
        });
        return ret.Task;
    }

    [TestCase]
    public static Task<bool> TestEventOnce()
    {
        TaskCompletionSource<bool> ret = new TaskCompletionSource<bool>();

        int cnt = 0;

        Event.Once(TestEnum.Test4, () =>
        {
            cnt++;
        });
        Event.Once(TestEnum.Test4, () =>
        {
            cnt++;
        });

        Extensions.Wait(200, () =>
        {
            // The first Invoke runs both actions and their removers; the second finds nothing,
            // leaving cnt at 2.
            Event.Invoke(TestEnum.Test4);
            Event.Invoke(TestEnum.Test4);
            ret.TrySetResult(cnt == 2);
        });
        return ret.Task;
    }

    [TestCase]
    public static async Task<bool> TestEventUntil()
    {
        Extensions.Wait(200, () => { Event.Invoke(TestEnum.Test5); });
        await Event.Until(TestEnum.Test5);
        return true;
    }


    /// <summary>
    /// Carries no TestCase attribute, so the runner never picks it up.
    /// </summary>
    public static Task<bool> TestEventPerformenceQuant()
    {
        TaskCompletionSource<bool> ret = new TaskCompletionSource<bool>();

        int cnt = 0;

        var eventCnt = 10 * 1000 * 1000;
        for(var i = 0 ; i!= eventCnt; i++)
        {
            Event.Subscribe(TestEnum.Test2, () =>
            {
                cnt++;
            });
        }
        
        

        Extensions.Wait(200, () =>
        {
            Event.Invoke(TestEnum.Test2, 1, 2, 3);
            ret.TrySetResult(cnt == eventCnt);
        });
        return ret.Task;
    }

    [TestCase]
    public static Task<bool> TestCrossSub()
    {
        var ret = new TaskCompletionSource<bool>();

        Event.Subscribe(TestEnum.Test6, () => { ret.TrySetResult(false); });
        Event.Subscribe(TestEnum2.Test6, () => { ret.TrySetResult(true); });

        // Resolves synchronously. Only the TestEnum2 map is consulted, so the TestEnum handler
        // never runs.
        Event.Invoke(TestEnum2.Test6);
        
        

        return ret.Task;
    }
    
}
