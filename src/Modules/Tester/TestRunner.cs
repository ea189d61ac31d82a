/*
 * Runs test methods found by reflection when the program is launched with a --run-tests argument.
 * As the highest-priority module it starts before the others. Init passes an optional topic to
 * RunTestCases, which collects TestCase methods and narrows them to classes whose TestTopic
 * matches when a topic is given. It runs them one by one, awaiting asynchronous ones, and logs a
 * timing line per test and a pass/fail total.
 */
using System.Diagnostics;
using System.Reflection;
using Godot;
using static Utils.Extensions;

namespace Modules.Tester;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class TestCaseAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class TestTopicAttribute(string topic) : Attribute
{
    public string Topic { get; set; } = topic;
}


[ModuleAttribute(int.MaxValue)]
public class TestRunner : IModule
{
    public bool Init(string[] args)
    {
        foreach (var arg in args)
        {
            if (arg.StartsWith("--run-tests"))
            {
                // --run-tests alone, or any argument merely starting with it such as --run-testsX,
                // runs everything; --run-tests=EventSystem runs only that topic. Init does not
                // wait for the returned task, so asynchronous tests finish after Init returns.
                RunTestCases(arg.StartsWith("--run-tests=") ? arg["--run-tests=".Length..] : null);
            }
        }

        return true;
    }

    public string GetError()
    {
        return "";
    }

    private static async Task RunTestCases(string? topic = null)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        var methods = assembly.GetMethodsWithAttribute<TestCaseAttribute>();

        AddLog("Running " + (topic ?? "All") + " Tests....");

        if (topic == null)
        {
            // Without a topic this only prints the topic names; every test method still runs.
            IEnumerable<string?> topics =
                assembly.GetTypesWithAttribute<TestTopicAttribute>().Map(
                    e => e.GetCustomAttribute<TestTopicAttribute>()?.Topic);

            AddLog("Current available topic options:");
            foreach (var t in topics)
            {
                AddLog(t);
            }
        }
        else
        {
            methods = methods
                .Filter(e => topic != null && e.DeclaringType?.GetCustomAttribute<TestTopicAttribute>()?.Topic == topic);
        }

        int failed = 0;
        int passed = 0;

        foreach (var method in methods)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            try
            {
                // Methods are invoked as static with no arguments. A method returning anything
                // other than bool or Task<bool> is neither run nor counted as passed or failed,
                // yet it still appears in the executed total.
                if (method.ReturnType == typeof(bool))
                {
                    var result = method.Invoke(null, []);
                    var isPassed = result != null && result.Equals(true);
                    watch.Stop();
                    var elapsed = watch.ElapsedMilliseconds;
                    AddLog($"{method.Name}, {(isPassed ? "passed" : "failed")}, cost: {elapsed}ms");
                    if (isPassed) passed++;
                    else failed++;
                }
                else if (method.ReturnType == typeof(Task<bool>))
                {
                    var task = method.Invoke(null, []) as Task<bool>;
                    await task!;
                    watch.Stop();
                    var elapsed = watch.ElapsedMilliseconds;
                    AddLog($"{method.Name}, {(task!.Result ? "passed" : "failed")}, cost: {elapsed}ms");
                    if (task!.Result) passed++;
                    else failed++;
                }
            }
            catch (Exception e)
            {
                // A synchronous test that throws arrives here wrapped by reflection, so the logged
                // message is the wrapper's rather than the test's own.
                failed++;
                watch.Stop();
                AddLog(e.Message);
            }
        }

        AddLog($"Excuted {methods.Count()} tests, passed:{passed}, failed:{failed}");
    }


    public void PostInit()
    {
        
    }
}
