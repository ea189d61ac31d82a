/*
 * Finds every class marked with ModuleAttribute in the running assembly and creates them in
 * descending priority order. Each module gets Init and then PostInit before the next one is
 * created. Modules that initialize successfully are collected in the static Modules list.
 */
using System.Reflection;
using Utils;

namespace Modules;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class ModuleAttribute(int modulePriority = 0) : Attribute
{
    public int ModulePriority { get; } = modulePriority;
}

public interface IModule
{
    /// <summary>
    /// Call singleton here
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    public bool Init(string[] args);
    
    
    /// <summary>
    /// Add child to scene tree here
    /// </summary>
    public void PostInit();
    public string GetError();
}

public class ModuleManager
{
    public static List<IModule> Modules { get; } = new List<IModule>();

    public static bool InitModules(string[] args)
    {
        Modules.Clear();
        List<Type> moduleTypes = Assembly.GetExecutingAssembly().GetTypesWithAttribute<ModuleAttribute>().ToList();

        // Higher priority comes first. With priorities 5 and 0, the result is 0 - 5 = -5, which
        // places the priority-5 type first.
        moduleTypes.Sort((Type lhs, Type rhs) =>
        {
            int lPriority = lhs.GetCustomAttribute<ModuleAttribute>()!
                .ModulePriority;
            int rPriority = rhs.GetCustomAttribute<ModuleAttribute>()!
                .ModulePriority;
            return rPriority - lPriority;
        });


        foreach (Type type in moduleTypes)
        {
            // Every marked type must implement IModule and have a public parameterless
            // constructor; otherwise the cast yields null and the Init call below throws.
            var ins = Activator.CreateInstance(type) as IModule;
            var ret = ins!.Init(args);
            if (!ret)
            {
                // The failing module is not added and later modules are never created, so Modules
                // keeps only the ones before it.
                return false;
            }

            Modules.Add(ins);
            ins.PostInit();
        }

        return true;
    }
}
