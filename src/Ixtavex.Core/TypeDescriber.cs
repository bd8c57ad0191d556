/*
 * Lists a loaded type's public members as one-line signatures. It searches every non-dynamic
 * assembly's exported types: an exact full name first, then a case-insensitive match on the full
 * or simple name. When nothing matches, it throws NOT_FOUND, adding the nearest simple names from
 * Suggestions when there are any.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Ixtavex.Core;

/// <summary>A loaded type's public members, so a script can be written against the host's API.</summary>
public static class TypeDescriber
{
    public static object Describe(string typeName, string? filter)
    {
        // Dynamic assemblies are skipped because GetExportedTypes does not support them, and
        // Exported turns any other load failure into no types, so one broken assembly does not
        // stop the search.
        var types = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Exported).ToList();
        var type = types.FirstOrDefault(t => t.FullName == typeName)
            ?? types.FirstOrDefault(t => string.Equals(t.FullName, typeName, StringComparison.OrdinalIgnoreCase) || string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
            ?? throw new JsonRpcDispatchException(PluginRuntime.App + ".NOT_FOUND", $"No loaded type '{typeName}'." +
                (Suggestions.Nearest(typeName, types.Select(t => t.Name)) is { Count: > 0 } near ? $" Did you mean: {string.Join(", ", near)}?" : ""));
        // Without DeclaredOnly, inherited public instance members are included too. Special-name
        // methods (accessors, event add/remove, operators) are dropped. Distinct merges overloads
        // whose text comes out the same, and the list is sorted ordinally.
        var members = type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(m => m is not MethodInfo { IsSpecialName: true })
            .Where(m => filter is null || m.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(Member).Distinct().OrderBy(m => m, StringComparer.Ordinal).ToList();
        return new { type = type.FullName, baseType = type.BaseType?.FullName, members };
    }

    private static Type[] Exported(Assembly assembly)
    {
        try { return assembly.GetExportedTypes(); }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Type names are simple names, so a generic type shows with its arity, such as List`1, and
    /// without its namespace.
    /// </summary>
    private static string Member(MemberInfo m) => m switch
    {
        PropertyInfo p => $"property {p.PropertyType.Name} {p.Name} {{{(p.GetGetMethod() != null ? " get;" : "")}{(p.GetSetMethod() != null ? " set;" : "")} }}",
        MethodInfo f => $"{(f.IsStatic ? "static " : "")}method {f.ReturnType.Name} {f.Name}({Parameters(f)})",
        ConstructorInfo c => $"constructor {c.DeclaringType!.Name}({Parameters(c)})",
        FieldInfo f => $"{(f.IsStatic ? "static " : "")}field {f.FieldType.Name} {f.Name}",
        EventInfo e => $"event {e.EventHandlerType?.Name} {e.Name}",
        _ => $"{m.MemberType} {m.Name}",
    };

    private static string Parameters(MethodBase m) =>
        string.Join(", ", m.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}"));
}
