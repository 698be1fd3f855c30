/*
 * Keeps the table of console commands and runs typed lines against it. Each public entry point
 * calls EnsureScanned first, which visits every plugin assembly once and turns its static methods
 * marked with CLCommandAttribute into ConsoleCommand objects whose invoker is Bind. Commands added
 * in code land in the same dictionary. Execute cuts a line into statements with CommandLine, looks
 * up the first word of each and hands the remaining words to the command. The command's result is
 * printed, or, when it is an iterator, started through ConsoleRuntime or handed back to the
 * caller. Failures are written to ConsoleLog and make Execute return false instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using CradleLoader;
using XX;

namespace CradleLoader.DevConsole;

/// <summary>
/// The command table. Commands registered in code win over attribute commands of the same name;
/// loaded assemblies are scanned once for <see cref="CLCommandAttribute"/>. Each one is wrapped into a
/// <see cref="ConsoleCommand"/> that converts the words of the line to the method's parameter types
/// and maps its parameters to completions.
/// </summary>
internal static class CommandRegistry
{
    /// <summary>
    /// Keys compare case-insensitively, so 'Help' and 'help' name the same command, and a later
    /// write under the same key replaces the earlier entry.
    /// </summary>
    private static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// EnsureScanned runs on every lookup, so this set is what keeps an assembly from being scanned
    /// twice; an assembly that shows up in PluginAssemblies later is scanned on the next call.
    /// </summary>
    private static readonly HashSet<Assembly> scannedAssemblies = new();

    /// <summary>Every command, alphabetically.</summary>
    internal static IEnumerable<ConsoleCommand> All
    {
        get
        {
            EnsureScanned();

            // ToArray takes a sorted copy, so a caller can enumerate it while commands are being
            // added.
            return commands.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>Registers a command from code; the name wins over any attribute command of the same name.</summary>
    internal static void Add(ConsoleCommand command)
    {
        // Scanning first means attribute commands already exist when this write happens;
        // EnsureScanned skips any attribute command whose name belongs to an entry with FromCode
        // set.
        EnsureScanned();

        commands[command.Name] = command;
    }

    internal static ConsoleCommand Find(string name)
    {
        EnsureScanned();

        // A null name returns null here instead of reaching TryGetValue, which throws on a null
        // key.
        return name != null && commands.TryGetValue(name, out var command) ? command : null;
    }

    /// <summary>Runs a line: echoes it, then runs every statement separated by <c>;</c>. True when every statement succeeded.</summary>
    internal static bool Execute(string line, bool echo) => Execute(line, echo, null);

    /// <summary>
    /// <paramref name="deferred"/> set: iterator commands are collected there for the caller to start,
    /// instead of being started on the console's host object.
    /// </summary>
    internal static bool Execute(string line, bool echo, List<IEnumerator> deferred)
    {
        if (echo)
            ConsoleLog.Add("> " + line, ConsoleLineKind.Input);

        // Starts true and is and-ed with each statement's result, so one failing statement makes
        // the whole line false while the later ones still run; an empty line gives one empty
        // statement and stays true.
        var executed = true;

        foreach (var statement in CommandLine.SplitStatements(line ?? string.Empty))
        {
            executed &= ExecuteOne(statement, deferred);
        }

        return executed;
    }

    private static bool ExecuteOne(string statement, List<IEnumerator> deferred)
    {
        List<string> tokens;
        try
        {
            // A quote left open is reported as an error here and never escapes to the caller.
            tokens = CommandLine.Tokenize(statement);
        }
        catch (ConsoleUsageException ex)
        {
            ConsoleLog.Add(ex.Message, ConsoleLineKind.Error);
            return false;
        }

        // A blank statement, such as the empty piece in 'a;;b', counts as success.
        if (tokens.Count == 0)
            return true;

        var command = Find(tokens[0]);

        if (command == null)
        {
            ConsoleLog.Add("Unknown command '" + tokens[0] + "'. Type help for the list.", ConsoleLineKind.Error);
            return false;
        }

        try
        {
            // Only the words after the command name reach the invoker, e.g. 'give sword 3' passes
            // ["sword", "3"].
            var result = command.Invoke(tokens.Skip(1).ToArray());

            // An iterator result is a coroutine rather than a value to print; when deferred is
            // given it is only collected, and nothing here starts it.
            if (result is IEnumerator routine)
            {
                if (deferred != null)
                    deferred.Add(routine);
                else
                    ConsoleRuntime.Run(routine, command.Name);
            }
            else if (result != null)
            {
                // Strings are shown as they are; any other non-null value goes through
                // ConsoleValues.Format, and a null result prints nothing.
                ConsoleLog.Add(result is string text ? text : ConsoleValues.Format(result), ConsoleLineKind.Normal);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Bind calls MethodInfo.Invoke, which wraps whatever the command throws in
            // TargetInvocationException; unwrapping shows the command's own exception and lets a
            // ConsoleUsageException thrown inside the command get the short usage report.
            var cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;

            // Usage errors print the message plus the usage line when there is one; any other
            // exception prints its type, message and a dimmed stack trace.
            if (cause is ConsoleUsageException)
            {
                ConsoleLog.Add(cause.Message, ConsoleLineKind.Error);

                if (command.Usage.Length > 0)
                    ConsoleLog.Add("Usage: " + command.Name + " " + command.Usage, ConsoleLineKind.Dim);
            }
            else
            {
                ConsoleLog.Add(cause.GetType().Name + ": " + cause.Message, ConsoleLineKind.Error);
                ConsoleLog.Add(cause.StackTrace ?? string.Empty, ConsoleLineKind.Dim);
            }

            return false;
        }
    }

    /// <summary>
    /// Reflection over arbitrary plugin types can throw, so each type's method list and each
    /// attribute read is tried on its own, and a failure skips only that type or method.
    /// </summary>
    private static void EnsureScanned()
    {
        foreach (var assembly in CLAPI.Modules.PluginAssemblies)
        {
            // HashSet.Add returns false for an assembly already scanned, so its commands are not
            // rebuilt.
            if (!scannedAssemblies.Add(assembly))
                continue;

            foreach (var type in CLAPI.Types.Of(assembly))
            {
                MethodInfo[] methods;

                // Only static methods are looked at, since Bind invokes with a null target.
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { continue; }

                foreach (var method in methods)
                {
                    CLCommandAttribute attribute;

                    try { attribute = Attribute.GetCustomAttribute(method, typeof(CLCommandAttribute)) as CLCommandAttribute; }
                    catch { continue; }

                    if (attribute == null || string.IsNullOrWhiteSpace(attribute.Name))
                        continue;

                    // An open generic method can't be invoked without type arguments, and the
                    // console has none to give, so it is reported and skipped.
                    if (method.ContainsGenericParameters)
                    {
                        Plugin.Logger.LogWarning("[CradleLoader.DevConsole] " + type.FullName + "." + method.Name + " is generic and can't be a command.");

                        continue;
                    }

                    // The mod's name when ModulesAPI knows the assembly, otherwise the assembly's
                    // simple name; it appears in the override warnings below.
                    var source = CradleLoader.Loader.ModulesAPI.ModNameOf(type.Assembly) ?? type.Assembly.GetName().Name;
                    // An explicit Usage on the attribute, even an empty one, wins over the one
                    // built from the parameters.
                    var usage = attribute.Usage ?? UsageOf(method);

                    // The name is trimmed, so ' spawn ' registers as 'spawn'; the invoker lambda
                    // captures this method, so each command binds its own parameters.
                    var command = new ConsoleCommand(attribute.Name.Trim(), attribute.Description ?? string.Empty, usage, source, args => Bind(method, args))
                    {
                        Completions = CompletionsFor(method)
                    };

                    if (commands.TryGetValue(command.Name, out var existing) && existing.FromCode)
                    {
                        // Code registrations are never replaced by attribute commands.
                        Plugin.Logger.LogWarning("[CradleLoader.DevConsole] [CLCommand] '" + command.Name + "' from " + source + " is ignored: " + existing.Source + " registered a command with that name in code.");

                        continue;
                    }

                    // Between two attribute commands the one scanned later wins; the warning only
                    // appears when they come from different sources.
                    if (existing != null && existing.Source != source)
                        Plugin.Logger.LogWarning("[CradleLoader.DevConsole] Command '" + command.Name + "' from " + source + " replaces the one from " + existing.Source + ".");

                    commands[command.Name] = command;
                }
            }
        }
    }

    /// <summary>
    /// Converts the arguments: each declared parameter takes one word in declaration order, or, as the
    /// last one, every leftover word when it's an array marked with <c>params</c>.
    /// </summary>
    private static object Bind(MethodInfo method, string[] args)
    {
        var parameters = method.GetParameters();
        var values = new object[parameters.Length];
        // Index of the next unused word; it only moves forward, and what is left after the loop
        // counts as too many arguments.
        var next = 0;

        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];

            // Only the last parameter can take the leftover words, and only when it is an array
            // carrying ParamArrayAttribute, i.e. declared with params.
            if (i == parameters.Length - 1 && parameter.ParameterType.IsArray && parameter.IsDefined(typeof(ParamArrayAttribute), false))
            {
                var element = parameter.ParameterType.GetElementType();
                // Sized to the words left and never negative: with args ["a", "b", "c"] and one
                // parameter before the params array, next is 1 and the array gets 2 elements.
                var rest = Array.CreateInstance(element, Math.Max(0, args.Length - next));

                for (var k = 0; next < args.Length; next++, k++)
                    rest.SetValue(ConsoleValues.Convert(args[next], element, parameter.Name), k);

                values[i] = rest;
            }
            else if (next < args.Length)
            {
                values[i] = ConsoleValues.Convert(args[next++], parameter.ParameterType, parameter.Name);
            }
            else if (parameter.IsOptional)
            {
                // DBNull or Missing means no stored default, so the type's own default is used;
                // otherwise the stored constant is used, turned into the enum when needed.
                values[i] = parameter.DefaultValue is DBNull || parameter.DefaultValue == Missing.Value ? ConsoleValues.DefaultOf(parameter.ParameterType) : EnumDefault(parameter.ParameterType, parameter.DefaultValue);
            }
            else
            {
                // A required parameter with no word left stops the call before the method runs,
                // e.g. 'Missing <count>.'.
                throw new ConsoleUsageException("Missing <" + parameter.Name + ">.");
            }
        }

        // Words left over after every parameter is filled are an error, so a method with two
        // ordinary parameters given 'a b c' never runs.
        if (next < args.Length)
            throw new ConsoleUsageException("Too many arguments.");

        return method.Invoke(null, values);
    }

    // A default arrives as the constant's boxed type; an enum parameter needs the enum itself.
    private static object EnumDefault(Type type, object value)
    {
        var enumType = Nullable.GetUnderlyingType(type) ?? type;

        // Also covers nullable enums: a default stored as the int 2 becomes the enum member with
        // value 2, while null, values already of the enum type and non-enum types pass through
        // unchanged.
        return enumType.IsEnum && value != null && !enumType.IsInstanceOfType(value) ? Enum.ToObject(enumType, value) : value;
    }

    /// <summary>The <c>usage</c> shown in help: one token per parameter, <c>&lt;name&gt;</c> / <c>[name=default]</c> / <c>[name...]</c>.</summary>
    private static string UsageOf(MethodInfo method)
    {
        // For (string name, int count = 1, params string[] tags) this builds '<name> [count=1]
        // [tags...]'.
        var usage = new StringBuilder();

        foreach (var parameter in method.GetParameters())
        {
            if (usage.Length > 0)
                usage.Append(' ');

            // Checked before IsOptional, so a params array is always shown as [name...].
            if (parameter.IsDefined(typeof(ParamArrayAttribute), false))
                usage.Append('[').Append(parameter.Name).Append("...]");
            else if (parameter.IsOptional)
            {
                var value = parameter.DefaultValue;

                usage.Append('[').Append(parameter.Name);

                // A null default shows as [name] with no '='; booleans are written in lowercase
                // where bool.ToString would give 'True', and numbers use the invariant culture so
                // 0.5 never prints as '0,5'.
                if (value != null && !(value is DBNull) && value != Missing.Value)
                    usage.Append('=').Append(value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));

                usage.Append(']');
            }
            else
                usage.Append('<').Append(parameter.Name).Append('>');
        }

        return usage.ToString();
    }

    /// <summary>Maps the method's parameters to completions: an item parameter fills the item names, an enum its names, a bool "true"/"false", anything else its completion attributes.</summary>
    private static Func<int, IEnumerable<string>> CompletionsFor(MethodInfo method)
    {
        // Parameters are read once and captured; the returned function maps the index of the
        // argument being typed to its candidates, or null past the last parameter.
        var parameters = method.GetParameters();

        return index =>
        {
            if (index < 0 || index >= parameters.Length)
                return null;

            // Nullable types are unwrapped, so a bool? or an enum? parameter completes like its
            // underlying type.
            var type = Nullable.GetUnderlyingType(parameters[index].ParameterType) ?? parameters[index].ParameterType;

            if (type == typeof(nel.NelItem))
                return GameTargets.ItemNames();

            if (type.IsEnum)
                return Enum.GetNames(type);

            if (type == typeof(bool))
                return new[] { "true", "false" };

            // Several completion attributes for the same index have their candidates joined in the
            // order they are read.
            return method.GetCustomAttributes<CLCommandCompletionAttribute>()
                         .Where(a => a.Index == index)
                         .SelectMany(a => GameTargets.Completions(a.Kind))
                         .ToArray();
        };
    }
}

/// <summary>Marks that the command parameter at Index completes with the <see cref="GameTargets"/> kind Kind.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
internal sealed class CLCommandCompletionAttribute : Attribute
{
    internal CLCommandCompletionAttribute(int index, string kind)
    {
        Index = index;
        Kind = kind;
    }

    internal int Index { get; }
    internal string Kind { get; }
}
