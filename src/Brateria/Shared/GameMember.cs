using System;
using System.Reflection;

namespace Brateria.Shared;

/// <summary>
/// Locates one game-owned member by type + name (+ overload):
///
///     new GameMethod(typeof(DynamicBone), "UpdateDynamicBones", typeof(float)).Find()
///
/// Lookups fail soft: every Find() returns null when the member is absent or cannot be
/// resolved, so callers keep their own fallback.
/// </summary>
internal abstract class GameMember
{
    /// <summary>
    /// Covers static and instance, public and non-public, so one flag set finds any member kind.
    /// </summary>
    internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    internal readonly Type Type;
    internal readonly string Name;

    /// <summary>The game member itself, or null when it is absent or cannot be resolved.</summary>
    internal abstract MemberInfo FindMember();

    protected GameMember(Type type, string name) { Type = type; Name = name; }

    /// <summary>Public or non-public nested type of <paramref name="outer"/>, or null.</summary>
    internal static Type Nested(Type outer, string name) =>
        outer.GetNestedType(name, BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// A null Type still prints the member name, so a failed lookup can be logged.
    /// </summary>
    public override string ToString() => $"{Type?.Name ?? "<missing type>"}.{Name}";
}

internal sealed class GameMethod : GameMember
{
    internal readonly Type[] Args;

    internal GameMethod(Type type, string name, params Type[] args) : base(type, name) { Args = args; }

    /// <summary>The game method, or null when it is absent or its overload changed.</summary>
    internal MethodInfo Find()
    {
        try
        {
            // An empty Args array matches only the parameterless overload.
            return Type?.GetMethod(Name, Any, null, Args, null);
        }
        catch (Exception e) // ambiguity or corrupt member
        {
            return null;
        }
    }

    internal override MemberInfo FindMember() => Find();
}

internal sealed class GameField : GameMember
{
    internal GameField(Type type, string name) : base(type, name) { }

    internal FieldInfo Find()
    {
        try
        {
            return Type?.GetField(Name, Any);
        }
        catch (Exception e) // corrupt member
        {
            return null;
        }
    }

    internal override MemberInfo FindMember() => Find();
}

internal sealed class GameProperty : GameMember
{
    internal GameProperty(Type type, string name) : base(type, name) { }

    internal PropertyInfo Find()
    {
        try
        {
            // Overloaded indexers or a hiding property make the name ambiguous, which is caught
            // below and yields null.
            return Type?.GetProperty(Name, Any);
        }
        catch (Exception e) // ambiguity or corrupt member
        {
            return null;
        }
    }

    internal override MemberInfo FindMember() => Find();
}
