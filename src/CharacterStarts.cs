/*
 * Finds the Start method that Character and each of its subclasses in that assembly declare
 * themselves, so every override can get its own patch and none is missed when a subclass replaces
 * the base Start.
 */
using System.Linq;

namespace SyvoNor;

internal static class CharacterStarts
{
    internal static System.Collections.Generic.IEnumerable<System.Reflection.MethodInfo> All()
    {
        System.Type[] types;
        try { types = typeof(Character).Assembly.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException e)
        { types = e.Types.Where(t => t != null).ToArray(); }
        foreach (var t in types) {
            if (t != typeof(Character) && !t.IsSubclassOf(typeof(Character))) continue;
            // DeclaredOnly skips inherited Starts, so no method is yielded twice.
            var m = t.GetMethod("Start",
                System.Reflection.BindingFlags.DeclaredOnly
              | System.Reflection.BindingFlags.Instance
              | System.Reflection.BindingFlags.Public
              | System.Reflection.BindingFlags.NonPublic,
                null, System.Type.EmptyTypes, null);
            if (m != null && !m.IsAbstract) yield return m;
        }
    }
}
