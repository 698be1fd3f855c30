/*
 * Resolves dotted console paths to live objects through reflection, then reads, writes or invokes
 * whatever the path ends at. Every entry point first splits the text with Parse. Resolve then
 * turns the leading names into a root type, or uses the last result for `_`, and reads each later
 * part in turn, recording each owner, part and result as a Step in a Chain. Set and Call resolve
 * everything except the final part and act on that owner through Assign or overload binding.
 * WriteBack then walks the Chain backwards so a changed struct copy is stored into each member it
 * was read from. Type lookup relies on two name tables that EnsureTypes builds once, on first use,
 * and that every call shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CradleLoader.DevConsole;

/// <summary>
/// Reaches the game's objects through reflection, so they can be inspected
/// and changed while the game is running, without rebuilding.
///
/// A path starts at a type, or at `_` for the last result, and walks fields,
/// properties, methods without parameters and indexes:
///
///   get Type.instance.items[0].name
///   set Type.instance.field value
///   call Type.Method arg
///
/// Indexes are part of the path itself, so they compose with everything
/// around them, items[0].item.
/// </summary>
internal static class ObjectPaths
{
    /// <summary>
    /// Both flag sets use DeclaredOnly, so every lookup walks the BaseType chain itself; that walk
    /// is what reaches private members declared on base classes.
    /// </summary>
    private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic
                                                               | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Instance flags are always combined with AnyStatic when the owner is a value, so a value
    /// exposes static and instance members alike.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                                                   | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Maps a short name (the type name, or Outer.Inner for a nested type) to every type bearing
    /// it; a list because several assemblies can share a name. Null until EnsureTypes runs.
    /// </summary>
    private static Dictionary<string, List<Type>> byName;
    /// <summary>
    /// Maps a full name, with '+' replaced by '.', to the first type registered under it; being
    /// non-null is what marks the tables as built.
    /// </summary>
    private static Dictionary<string, Type> byFullName;

    /// <summary>The result of the last path that produced one. `_` means this.</summary>
    internal static object Last { get; set; }

    /// <summary>
    /// A path that names only a type has no value, so it is refused. A member whose value is null
    /// is still returned and stored as Last.
    /// </summary>
    internal static object Get(string path)
    {
        var place = Resolve(Parse(path), path).Final;
        if (place.IsType)
        {
            throw new ConsoleUsageException($"'{path}' is a type; add a member, or use members {path}.");
        }

        Last = place.Value;
        return place.Value;
    }

    internal static object Set(string path, string valueText)
    {
        var segments = Parse(path);
        // The last part is the member to write and the parts before it must resolve to its owner,
        // so `Type.field` is the shortest valid path.
        if (segments.Count < 2)
        {
            throw new ConsoleUsageException("Set needs a member, like Type.field.");
        }

        var member = segments[^1];
        var chain = Resolve(segments.GetRange(0, segments.Count - 1), path);
        var owner = chain.Final;
        // A type owner has no value and only reaches statics, so only an instance owner that
        // resolved to null is refused.
        if (owner.IsType == false && owner.Value == null)
        {
            throw new ConsoleUsageException($"{string.Join(".", segments.Take(segments.Count - 1))} is null.");
        }

        // Conversion is deferred into a callback so the text is parsed against the target's actual
        // type, which is only known once Assign has found the field, property or element.
        Assign(owner, member, type => ConsoleValues.Convert(valueText, type, member));

        // A struct reached through a path is a copy, so it has to be
        // written back to the member it came from, or nothing happens.
        WriteBack(chain);

        // Reads the member again through the same owner, so the reply shows what the member
        // reports after the write, including any effect of a property setter.
        return Read(owner, member);
    }

    internal static object Call(string path, string[] args)
    {
        var segments = Parse(path);
        if (segments.Count < 2)
        {
            throw new ConsoleUsageException("Call needs a method, like Type.Method.");
        }

        var method = segments[^1];
        var chain = Resolve(segments.GetRange(0, segments.Count - 1), path);
        var owner = chain.Final;
        if (owner.IsType == false && owner.Value == null)
        {
            throw new ConsoleUsageException($"{string.Join(".", segments.Take(segments.Count - 1))} is null.");
        }

        // Methods yields every overload with a case-insensitive name match, once per signature;
        // methods with open generic parameters are dropped because Invoke can't run them without
        // type arguments.
        var candidates = Methods(owner, method).Where(m => m.ContainsGenericParameters == false).ToList();
        if (candidates.Count == 0)
        {
            throw new ConsoleUsageException($"No method '{method}' on {owner.Type.Name}.");
        }

        // Keeps a conversion error so that, when no overload binds, the user sees why an argument
        // didn't parse rather than only a count mismatch.
        Exception lastReason = null;
        var skippedRefOverload = false;
        MethodInfo bestMethod = null;
        object[] bestValues = null;
        var bestScore = int.MinValue;
        foreach (var candidate in candidates)
        {
            // Out/ref parameters take a variable, which a single expression can't supply.
            if (candidate.GetParameters().Any(p => p.ParameterType.IsByRef))
            {
                skippedRefOverload = true;
                continue;
            }

            // The overload whose arguments read most concretely wins; on a tie
            // the first one found stays.
            if (TryBind(candidate, args, out var values, out var score, out var bindError))
            {
                if (score > bestScore)
                {
                    bestMethod = candidate;
                    bestValues = values;
                    bestScore = score;
                }
            }
            else
            {
                // A count mismatch reports no error, so the ?? keeps an earlier conversion error
                // instead of clearing it.
                lastReason = bindError ?? lastReason;
            }
        }

        if (bestMethod == null)
        {
            if (lastReason != null)
            {
                throw lastReason;
            }

            var why = skippedRefOverload ? " (overloads with ref/out parameters can't be called from the console)" : string.Empty;
            throw new ConsoleUsageException(
                $"{method} doesn't take {args.Length} argument(s): {string.Join(" | ", candidates.Select(Signature))}{why}");
        }

        // Static methods get a null target. For an instance method on a struct, owner.Value is a
        // box, so Invoke changes the box and not the member it was read from.
        var result = bestMethod.Invoke(bestMethod.IsStatic ? null : owner.Value, bestValues);

        // Stores the changed box back along the chain; calling a mutating method on
        // `Type.instance.pos` writes the box into pos.
        if (bestMethod.IsStatic == false && owner.IsBoxedStruct)
        {
            WriteBack(chain);
        }

        // Void returns a marker rather than null, so the console can tell "no result" from a null
        // result; Last is left unchanged, so `_` still refers to the previous value.
        if (bestMethod.ReturnType == typeof(void))
        {
            return VoidResult.Instance;
        }

        Last = result;
        return result;
    }

    // Converts the arguments against one overload, so a match is decided by what parses,
    // not by whether the overload name exists at all. The score ranks how concrete the
    // match was, so the caller can choose between overloads that all accept the arguments.
    private static bool TryBind(MethodInfo method, string[] args, out object[] values, out int score, out Exception error)
    {
        // Returns false without an error on a count mismatch, and false with the
        // ConsoleUsageException when an argument doesn't convert.
        var parameters = method.GetParameters();
        values = new object[parameters.Length];
        score = 0;
        error = null;

        // params takes any number of trailing arguments, including none.
        var variadic = parameters.Length > 0
                       && parameters[^1].IsDefined(typeof(ParamArrayAttribute), inherit: false);
        // Only the fixed parameters that aren't optional have to be given.
        var fixedCount = variadic ? parameters.Length - 1 : parameters.Length;
        var required = parameters.Take(fixedCount).Count(p => p.IsOptional == false);
        // For M(int a, string b = null, params int[] c): fixedCount is 2 and required is 1, so
        // zero arguments fail and any count from one up passes. Without params, more arguments
        // than parameters fail.
        if (args.Length < required || (variadic == false && args.Length > parameters.Length))
        {
            return false;
        }

        try
        {
            for (var i = 0; i < fixedCount; i++)
            {
                if (i < args.Length)
                {
                    values[i] = ConsoleValues.Convert(args[i], parameters[i].ParameterType, parameters[i].Name);
                    // With arguments "1" and "x", F(int, string) scores 2+1 = 3 and F(string,
                    // string) scores 1+1 = 2, so the int overload wins whenever "1" converts.
                    score += Specificity(parameters[i].ParameterType);
                }
                else
                {
                    // A trailing optional parameter with no argument gets its declared default.
                    values[i] = DefaultValueOf(parameters[i]);
                }
            }

            // A params int[] taking "1" scores 2 - 1 = 1, while a fixed int parameter taking the
            // same text scores 2.
            if (variadic)
            {
                var elementType = parameters[^1].ParameterType.GetElementType();
                // Math.Max covers calls with fewer arguments than fixed parameters, which pass an
                // empty array.
                var extra = Math.Max(0, args.Length - fixedCount);
                // Built with the parameter's element type rather than as object[], so Invoke
                // receives an array of the declared params type.
                var array = Array.CreateInstance(elementType, extra);
                for (var i = 0; i < extra; i++)
                {
                    array.SetValue(ConsoleValues.Convert(args[fixedCount + i], elementType, parameters[^1].Name), i);
                    score += Specificity(elementType);
                }

                values[^1] = array;
                // A params reading ranks one below the same arguments taken
                // by fixed parameters.
                score -= 1;
            }

            return true;
        }
        catch (ConsoleUsageException reason)
        {
            // Only ConsoleUsageException counts as a non-match; any other exception from
            // conversion propagates out of Call.
            error = reason;
            return false;
        }
    }

    // How concrete a reading of an argument text is: a string or object parameter
    // takes any text, so a parameter of any other type weighs more.
    private static int Specificity(Type type)
        => (type == typeof(string) || type == typeof(object)) ? 1 : 2;

    private static object DefaultValueOf(ParameterInfo parameter)
    {
        var given = parameter.DefaultValue;
        // DBNull or Missing mean the parameter has no recorded default value, so the type's own
        // default is used instead.
        if (given is DBNull || ReferenceEquals(given, Missing.Value))
        {
            return ConsoleValues.DefaultOf(parameter.ParameterType);
        }

        // An enum default can read back as a bare integer rather than
        // the value it stands for.
        var underlying = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
        // For an enum parameter with default 2, the stored value may be the integer 2, and
        // Enum.ToObject turns it into the enum member with that value.
        return given != null && underlying.IsEnum && underlying.IsInstanceOfType(given) == false
            ? Enum.ToObject(underlying, given)
            : given;
    }

    /// <summary>
    /// A path naming a type lists only statics; a path resolving to a value lists statics and
    /// instance members of its runtime type.
    /// </summary>
    internal static string Members(string path, string filter)
    {
        var owner = Resolve(Parse(path), path).Final;
        var isStatic = owner.IsType;

        var lines = new List<string>();
        // The walk stops before object, so the members every type inherits from Object are left
        // out.
        for (Type type = owner.Type; type != null && type != typeof(object); type = type.BaseType)
        {
            var flags = isStatic ? AnyStatic : AnyStatic | AnyInstance;
            foreach (var member in type.GetMembers(flags))
            {
                // An empty filter keeps everything; otherwise the filter is a case-insensitive
                // substring of the member name.
                if (filter.Length > 0 && member.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                switch (member)
                {
                    case FieldInfo field:
                        // A field whose name contains '<' can't be written in a path, so it is
                        // left out.
                        if (field.Name.Contains("<"))
                        {
                            continue;
                        }

                        lines.Add($"{(field.IsStatic ? "static " : "")}{(field.IsLiteral ? "const " : "field ")}{ConsoleValues.TypeName(field.FieldType)} {field.Name}");
                        break;
                    case PropertyInfo property:
                        // Indexers are reached with [ ] in a path, not by name, so they aren't
                        // listed as properties.
                        if (property.GetIndexParameters().Length > 0)
                        {
                            continue;
                        }

                        // Whether a property is static is taken from whichever accessor exists,
                        // preferring the getter.
                        var accessor = property.GetGetMethod(true) ?? property.GetSetMethod(true);
                        var propertyStatic = accessor?.IsStatic ?? false;
                        lines.Add($"{(propertyStatic ? "static " : "")}prop  {ConsoleValues.TypeName(property.PropertyType)} {property.Name}");
                        break;
                    case MethodInfo method:
                        // Special-name methods are accessors and operators; accessors already
                        // appear through their property.
                        if (method.IsSpecialName)
                        {
                            continue;
                        }

                        lines.Add($"{(method.IsStatic ? "static " : "")}call  {Signature(method)}");
                        break;
                }
            }
        }

        // An override and the member it overrides produce identical text on different declaring
        // types, so duplicates are dropped.
        lines = lines.Distinct().ToList();
        // At most 200 lines are shown, but the count in the header is the full number.
        return $"{owner.Type.FullName}{(isStatic ? " (static members)" : "")}: {lines.Count}\n  "
               + string.Join("\n  ", lines.Take(200))
               + (lines.Count > 200 ? $"\n  … {lines.Count - 200} more; add a filter" : "");
    }

    internal static IEnumerable<Type> FindTypes(string text)
    {
        EnsureTypes();
        // Substring match over full names. An exact short-name match comes first, then shorter
        // full names, so `find Player` puts a type named Player ahead of PlayerStats.
        return byFullName.Values.Distinct()
            .Where(t => t.FullName != null && t.FullName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(t => t.Name.Equals(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(t => t.FullName.Length);
    }

    /// <summary>
    /// Without a dot, the candidates are type short names that contain no dot, so nested types are
    /// excluded. `_` is added when the prefix is empty, each candidate gets a trailing dot, and at
    /// most 400 are returned.
    /// </summary>
    internal static IEnumerable<string> Complete(string prefix)
    {
        var dot = prefix.LastIndexOf('.');
        if (dot < 0)
        {
            EnsureTypes();
            return byName.Keys.Where(n => n.IndexOf('.') < 0 && n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Concat(prefix.Length == 0 ? ["_"] : [])
                .Take(400)
                .Select(n => n + ".")
                .ToList();
        }

        // With a dot, everything before the last dot is resolved as the owner and all of its
        // member names are offered; the text after the dot isn't used to filter here.
        var parentPath = prefix.Substring(0, dot);
        Place owner;
        try
        {
            // Resolving the parent reads every member along it, so completing a path runs getters
            // and parameterless methods.
            owner = Resolve(Parse(parentPath), parentPath).Final;
        }
        catch (Exception)
        {
            EnsureTypes();
            // A parent that doesn't resolve may be a namespace, so only types directly under it
            // are offered: for `Game`, `Game.Player.` appears but `Game.UI.Menu.` doesn't.
            return byFullName.Keys
                .Where(n => n.StartsWith(parentPath + ".", StringComparison.Ordinal)
                            && n.IndexOf('.', parentPath.Length + 1) < 0)
                .Select(n => n + ".")
                .ToList();
        }

        var names = new List<string>();
        for (Type type = owner.Type; type != null && type != typeof(object); type = type.BaseType)
        {
            var flags = owner.IsType ? AnyStatic : AnyStatic | AnyInstance;
            foreach (var member in type.GetMembers(flags))
            {
                if ((member is FieldInfo field && field.Name.Contains("<") == false) || member is PropertyInfo || member is MethodInfo { IsSpecialName: false })
                {
                    names.Add(member.Name);
                }
                else if (member is Type nested && owner.IsType && type == owner.Type)
                {
                    names.Add(nested.Name);
                }
            }
        }

        return names.Distinct().Select(n => parentPath + "." + n).ToList();
    }

    /// <summary>
    /// Serves listings, error messages and the one-per-signature check in Methods; params is
    /// prefixed and an optional parameter is marked with a trailing '?'.
    /// </summary>
    private static string Signature(MethodInfo method)
        => $"{ConsoleValues.TypeName(method.ReturnType)} {method.Name}({string.Join(", ", method.GetParameters().Select(p => (p.IsDefined(typeof(ParamArrayAttribute), inherit: false) ? "params " : "") + ConsoleValues.TypeName(p.ParameterType) + " " + p.Name + (p.IsOptional ? "?" : "")))})";

    /// <summary>
    /// Splits the path on dots that aren't inside brackets; each index
    /// becomes a part of its own: `a["x.y"].b` is three parts.
    /// </summary>
    private static List<string> Parse(string path)
    {
        var segments = new List<string>();
        var current = new StringBuilder();
        void Flush()
        {
            if (current.Length > 0)
            {
                // Trimming lets spaces around dots pass: `a . b` gives a and b.
                segments.Add(current.ToString().Trim());
                current.Clear();
            }
        }

        // A null path becomes empty and ends in the "Empty path." error.
        var text = (path ?? string.Empty).Trim();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '.')
            {
                Flush();
                continue;
            }

            if (c == '[')
            {
                Flush();
                // `items[0].name` becomes items, [0], name; the brackets stay on the part so
                // IsIndex can recognise it later.
                var close = IndexClose(text, i);
                segments.Add(text.Substring(i, close - i + 1));
                i = close;
                continue;
            }

            current.Append(c);
        }

        Flush();
        if (segments.Count == 0)
        {
            throw new ConsoleUsageException("Empty path.");
        }

        return segments;
    }

    private static int IndexClose(string text, int open)
    {
        // Every quote mark toggles, so a ']' between quotes doesn't close: in `["a]"]` the first
        // ']' is skipped.
        var quoted = false;
        for (var i = open + 1; i < text.Length; i++)
        {
            if (text[i] == '"')
            {
                quoted = !quoted;
            }
            else if (text[i] == ']' && quoted == false)
            {
                return i;
            }
        }

        throw new ConsoleUsageException("Missing ] in path.");
    }

    private static bool IsIndex(string segment) => segment.StartsWith("[", StringComparison.Ordinal);

    private static Chain Resolve(List<string> segments, string path)
    {
        var chain = new Chain();
        int firstMember;

        // `_` roots the path at Last, typed by its runtime type; a null Last is typed object, and
        // any member after it fails at the null check.
        if (segments[0] == "_")
        {
            chain.Root = new Place(Last, Last?.GetType() ?? typeof(object), false);
            firstMember = 1;
        }
        else
        {
            // The root is the longest leading name that is a type;
            // the parts after it are read as members.
            Type root = null;
            ConsoleUsageException problem = null;
            firstMember = 0;
            // Tries every prefix up to the first index part and keeps the longest that names a
            // type. For `Game.Player.instance.hp`, `Game` fails, `Game.Player` is found, and
            // member reading starts at instance.
            for (var size = 1; size <= segments.Count && IsIndex(segments[size - 1]) == false; size++)
            {
                Type found;
                try
                {
                    found = FindType(string.Join(".", segments.Take(size)), allowShortName: true);
                }
                catch (ConsoleUsageException reason)
                {
                    // An ambiguity error from a shorter prefix is kept and reported only if no
                    // prefix resolves at all.
                    problem ??= reason;
                    continue;
                }

                if (found != null)
                {
                    root = found;
                    firstMember = size;
                }
            }

            if (root == null)
            {
                throw problem ?? new ConsoleUsageException($"No type matches the start of '{path}'. Try find {segments[0]}.");
            }

            chain.Root = new Place(null, root, true);
        }

        var current = chain.Root;
        for (var i = firstMember; i < segments.Count; i++)
        {
            if (current.IsType == false && current.Value == null)
            {
                throw new ConsoleUsageException($"{string.Join(".", segments.Take(i))} is null.");
            }

            var segment = segments[i];
            var result = Read(current, segment);

            // Each step uses the runtime type of its value, so members of a subclass are
            // reachable; a null result is typed object and stops the next step at the null check.
            var next = new Place(result, result?.GetType() ?? typeof(object), false);
            chain.Steps.Add(new Step(current, segment, next));
            current = next;
        }

        return chain;
    }

    /// <summary>
    /// Starting at the final place, a boxed struct is assigned into the member it was read from,
    /// and then its owner is checked the same way. The walk stops at the first reference or type
    /// owner. For `a.pos.x` with a a class, only the pos box is written into a.
    /// </summary>
    private static void WriteBack(Chain chain)
    {
        var place = chain.Final;
        for (var i = chain.Steps.Count - 1; i >= 0 && place.IsBoxedStruct; i -= 1)
        {
            var step = chain.Steps[i];
            var boxed = place.Value;
            Assign(step.Owner, step.Segment, _ => boxed);
            place = step.Owner;
        }
    }

    /// <summary>
    /// The order is an index, then a field or property, then a parameterless method with a return
    /// value, so `Type.GetFoo` reads like a property.
    /// </summary>
    private static object Read(Place owner, string segment)
    {
        if (IsIndex(segment))
        {
            return ReadIndex(owner, segment);
        }

        var member = FindMember(owner, segment);
        switch (member)
        {
            case FieldInfo field:
                return field.GetValue(field.IsStatic ? null : owner.Value);
            case PropertyInfo property:
            {
                // Non-public getters are included, matching the non-public lookup flags.
                var getter = property.GetGetMethod(true) ?? throw new ConsoleUsageException($"{property.Name} has no getter.");
                return getter.Invoke(getter.IsStatic ? null : owner.Value, null);
            }
            default:
            {
                var method = Methods(owner, segment)
                                 .FirstOrDefault(m => m.GetParameters().Length == 0
                                                      && m.ReturnType != typeof(void)
                                                      && m.ContainsGenericParameters == false)
                             ?? throw new ConsoleUsageException($"No member '{segment}' on {owner.Type.FullName}{(owner.IsType ? " (static)" : "")}. Try members.");
                return method.Invoke(method.IsStatic ? null : owner.Value, null);
            }
        }
    }

    private static void Assign(Place owner, string segment, Func<Type, object> valueFor)
    {
        if (IsIndex(segment))
        {
            AssignIndex(owner, segment, valueFor);
            return;
        }

        var member = FindMember(owner, segment)
                     ?? throw new ConsoleUsageException($"No field or property '{segment}' on {owner.Type.Name}.");
        switch (member)
        {
            case FieldInfo field:
                if (field.IsLiteral)
                {
                    throw new ConsoleUsageException($"{field.Name} is a constant; it's compiled into the code that uses it and can't be changed.");
                }

                // Read-only fields are still written, with a warning in the log; only constants
                // are refused.
                if (field.IsInitOnly)
                {
                    Plugin.Logger.LogWarning($"[CradleLoader.DevConsole] Writing read-only field {field.DeclaringType?.FullName}.{field.Name}.");
                }

                field.SetValue(field.IsStatic ? null : owner.Value, valueFor(field.FieldType));
                break;
            case PropertyInfo property:
            {
                // A struct property with no setter can't receive a write-back either, which is why
                // the message mentions structs.
                var setter = property.GetSetMethod(true)
                             ?? throw new ConsoleUsageException($"{property.Name} has no setter" + (property.PropertyType.IsValueType ? " (it's a struct, so a change to its members can't be stored back)." : "."));
                setter.Invoke(setter.IsStatic ? null : owner.Value, [valueFor(property.PropertyType)]);
                break;
            }
            default:
                throw new ConsoleUsageException($"Can't set {segment}.");
        }
    }

    private static MemberInfo FindMember(Place owner, string name)
    {
        // Exact case is tried across the whole hierarchy before any case-insensitive match, so
        // `hp` prefers a base-class hp over a derived HP.
        foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
        {
            for (Type type = owner.Type; type != null; type = type.BaseType)
            {
                var flags = owner.IsType ? AnyStatic : AnyStatic | AnyInstance;
                // Within one type, fields are matched before properties; indexers are excluded
                // because they are reached with brackets.
                IEnumerable<MemberInfo> all = type.GetFields(flags).Cast<MemberInfo>()
                    .Concat(type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0));
                var found = all.FirstOrDefault(m => string.Equals(m.Name, name, comparison));
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Walks from the most derived type upward and yields a signature only the first time it
    /// appears, so an override hides the base method it replaces.
    /// </summary>
    private static IEnumerable<MethodInfo> Methods(Place owner, string name)
    {
        var seen = new HashSet<string>();
        for (Type type = owner.Type; type != null; type = type.BaseType)
        {
            var flags = owner.IsType ? AnyStatic : AnyStatic | AnyInstance;
            foreach (var method in type.GetMethods(flags))
            {
                if (string.Equals(method.Name, name, StringComparison.OrdinalIgnoreCase)
                    && seen.Add(Signature(method)))
                {
                    yield return method;
                }
            }
        }
    }

    private static void AssignIndex(Place owner, string segment, Func<Type, object> valueFor)
    {
        // The key is the text inside the brackets, trimmed: `[ 2 ]` gives "2".
        var key = segment.Substring(1, segment.Length - 2).Trim();
        var collection = owner.Value ?? throw new ConsoleUsageException("Can't index a type.");
        switch (collection)
        {
            case Array array:
                // Arrays and lists take integer positions, the element type coming from the array
                // or from IList<T>, else object; any other value falls back to a one-argument
                // indexer.
                array.SetValue(valueFor(array.GetType().GetElementType()), Index(key, array.Length));
                break;
            case System.Collections.IList list:
                list[Index(key, list.Count)] = valueFor(ElementTypeOf(collection.GetType()));
                break;
            default:
                var (indexer, argument) = Indexer(owner.Type, key);
                if (indexer.GetSetMethod(true) == null)
                {
                    throw new ConsoleUsageException($"{owner.Type.Name}[...] can't be set.");
                }

                indexer.SetValue(collection, valueFor(indexer.PropertyType), [argument]);

                break;
        }
    }

    /// <summary>
    /// A non-generic IList reports object, so the text is converted as an object.
    /// </summary>
    private static Type ElementTypeOf(Type listType)
        => listType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IList<>))?.GetGenericArguments()[0] ?? typeof(object);

    private static object ReadIndex(Place owner, string segment)
    {
        var key = segment.Substring(1, segment.Length - 2).Trim();
        var collection = owner.Value ?? throw new ConsoleUsageException("Can't index a type.");
        switch (collection)
        {
            case Array array:
                return array.GetValue(Index(key, array.Length));
            case System.Collections.IList list:
                return list[Index(key, list.Count)];
            default:
                var (indexer, argument) = Indexer(owner.Type, key);
                return indexer.GetValue(collection, [argument]);
        }
    }

    private static (PropertyInfo property, object key) Indexer(Type type, string key)
    {
        // Quotes are stripped before conversion, so `["a.b"]` passes the key a.b.
        var text = Unquote(key);
        var notes = new List<string>();
        for (; type != null; type = type.BaseType)
        {
            // Returns the first one-argument indexer, walking base types, whose key type accepts
            // the text; key types that refuse it are collected for the error message.
            foreach (var property in type.GetProperties(AnyInstance).Where(p => p.GetIndexParameters().Length == 1))
            {
                var keyType = property.GetIndexParameters()[0].ParameterType;
                try
                {
                    return (property, ConsoleValues.Convert(text, keyType, "index"));
                }
                catch (ConsoleUsageException)
                {
                    // This indexer exists but [key] doesn't fit what it asks for (string vs int);
                    // that matters when nothing fits.
                    notes.Add(keyType.Name);
                }
            }
        }

        throw new ConsoleUsageException(notes.Count == 0
            ? $"This value can't be indexed."
            : $"[{key}] doesn't fit the index type ({string.Join(", ", notes.Distinct())}).");
    }

    private static int Index(string key, int length)
    {
        if (int.TryParse(key, out var index) == false)
        {
            throw new ConsoleUsageException($"Index must be a number: [{key}].");
        }

        // Negative indexes count from the end: -1 with length 5 becomes 4, while -6 stays negative
        // and is refused.
        if (index < 0)
        {
            index += length;
        }

        if (index < 0 || index >= length)
        {
            throw new ConsoleUsageException($"Index {key} is out of range (0..{length - 1}).");
        }

        return index;
    }

    /// <summary>
    /// Quotes are removed only when the text both starts and ends with one.
    /// </summary>
    private static string Unquote(string text) => text.StartsWith("\"", StringComparison.Ordinal) && text.EndsWith("\"", StringComparison.Ordinal) && text.Length >= 2
        ? text.Substring(1, text.Length - 2)
        : text;

    private static Type FindType(string name, bool allowShortName)
    {
        EnsureTypes();
        // A full name always wins. Short names are consulted only when allowShortName is set.
        if (byFullName.TryGetValue(name, out var exact))
        {
            return exact;
        }

        if (allowShortName == false || byName.TryGetValue(name, out var sameShortName) == false)
        {
            return null;
        }

        if (sameShortName.Count == 1)
        {
            return sameShortName[0];
        }

        // game and mod types first.
        var preferred = sameShortName.OrderBy(Rank).First();
        // When several types share a short name, the lowest Rank wins; if another type has the
        // same rank, the name is refused and up to eight full names are listed.
        if (sameShortName.Count(t => Rank(t) == Rank(preferred)) > 1)
        {
            throw new ConsoleUsageException($"'{name}' could be {string.Join(", ", sameShortName.Select(t => t.FullName).Take(8))}. Write the full name.");
        }

        return preferred;
    }

    private static int Rank(Type type)
    {
        var assembly = type.Assembly.GetName().Name;
        // Lower is preferred: the named assemblies come first in the order listed, other
        // assemblies rank 4, and those whose names start with Unity rank 5.
        return assembly switch
        {
            "Assembly-CSharp" => 0,
            "unsafeAssem" => 1,
            "CradleLoader" => 2,
            "better" or "pixelliner" => 3,
            _ when assembly.StartsWith("Unity", StringComparison.Ordinal) => 5,
            _ => 4
        };
    }

    private static void EnsureTypes()
    {
        // The tables are built once and never rebuilt, so types from assemblies loaded afterwards
        // can't be found.
        if (byFullName != null)
        {
            return;
        }

        var full = new Dictionary<string, Type>(StringComparer.Ordinal);
        var shortNames = new Dictionary<string, List<Type>>(StringComparer.Ordinal);
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = assembly.GetName().Name;
            // Assemblies named System.* or Microsoft.* are skipped, but an assembly named exactly
            // System is kept.
            if ((name.StartsWith("System", StringComparison.Ordinal) && name != "System") || name.StartsWith("Microsoft", StringComparison.Ordinal))
            {
                continue;
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException reason)
            {
                // When some types fail to load, the ones that did load are still registered.
                types = reason.Types.Where(t => t != null).ToArray();
            }
            catch
            {
                continue;
            }

            foreach (var type in types)
            {
                // Types whose names contain '<' and open generic definitions are skipped, because
                // neither can be written as a path.
                if (type.FullName == null || type.FullName.Contains("<") || type.IsGenericTypeDefinition)
                {
                    continue;
                }

                var fullName = type.FullName.Replace('+', '.');
                // The first assembly to register a full name keeps it.
                if (full.ContainsKey(fullName) == false)
                {
                    full[fullName] = type;
                }

                // A nested type is found by its name together with the outer
                // type's, without the namespace (`Outer.Inner`).
                var shortName = type.DeclaringType != null && type.Namespace != null && fullName.StartsWith(type.Namespace + ".", StringComparison.Ordinal)
                    ? fullName.Substring(type.Namespace.Length + 1)
                    : (type.DeclaringType != null ? fullName : type.Name);
                if (shortNames.TryGetValue(shortName, out var bucket) == false)
                {
                    shortNames[shortName] = bucket = [];
                }

                bucket.Add(type);
            }
        }

        // Public types in the core System namespace are added last. Their full names overwrite
        // earlier entries, but a short name is added only if no type already holds it.
        foreach (var type in typeof(object).Assembly.GetTypes().Where(t => t.IsPublic && t.Namespace == "System"))
        {
            full[type.FullName!] = type;
            if (shortNames.ContainsKey(type.Name) == false)
            {
                shortNames[type.Name] = [type];
            }
        }

        byName = shortNames;
        byFullName = full;
    }

    /// <summary>
    /// A point along a path: either a type with no value, or a value together with its runtime
    /// type. IsBoxedStruct marks values that are copies needing write-back.
    /// </summary>
    private readonly struct Place(object value, Type type, bool isType)
    {
        internal object Value { get; } = value;
        internal Type Type { get; } = type;
        internal bool IsType { get; } = isType;
        internal bool IsBoxedStruct => IsType == false && Value != null && Type.IsValueType;
    }

    /// <summary>
    /// One resolved part: the place it was read from, the part text, and what it produced;
    /// WriteBack replays it in reverse through Assign.
    /// </summary>
    private readonly struct Step(Place owner, string segment, Place result)
    {
        internal Place Owner { get; } = owner;
        internal string Segment { get; } = segment;
        internal Place Result { get; } = result;
    }

    private sealed class Chain
    {
        internal Place Root;
        /// <summary>
        /// With no steps the root itself is the final place, as for a path that names only a type.
        /// </summary>
        internal Place Final => Steps.Count > 0 ? Steps[^1].Result : Root;
        internal readonly List<Step> Steps = [];
    }
}
