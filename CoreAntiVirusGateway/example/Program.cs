using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;

namespace GatewayExample
{
    /// <summary>
    /// GatewayExample.exe &lt;method&gt; [arguments]: creates CoreAntiVirusGateway, calls the
    /// ICoreAntiVirusGateway method of that name with the arguments converted to its parameter
    /// types, and prints the ApiResult, LastErrorDetails and what came back.
    /// Enums take a name or a number, bools 1/0/true/false, lists of ids one argument each,
    /// SetConfiguration takes Field=value pairs applied to what GetConfiguration returns
    /// (lists separated by '|').
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Property accessors such as get_LastErrorDetails are special names, so they are
            // neither listed nor callable.
            var methods = typeof(ICoreAntiVirusGateway).GetMethods().Where(m => !m.IsSpecialName).ToArray();
            // Names match case-insensitively; if a name has overloads, only the first one found is
            // used.
            var method = args.Length == 0 ? null : methods.FirstOrDefault(m => string.Equals(m.Name, args[0], StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                Console.WriteLine("usage: GatewayExample.exe <method> [arguments]");
                foreach (var m in methods)
                    Console.WriteLine("  " + m.Name + " " + string.Join(" ", m.GetParameters().Where(p => !p.IsOut).Select(p => "<" + p.Name + ">")));
                // Exit code 255 marks a usage error; otherwise the exit code is the ApiResult
                // number.
                return 255;
            }

            ICoreAntiVirusGateway gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();
            var pars = method.GetParameters();
            var values = new object[pars.Length];
            var rest = args.Skip(1).ToArray();
            // a counts the arguments consumed and moves only for non-out parameters; out slots
            // stay null until Invoke fills them.
            for (int i = 0, a = 0; i < pars.Length; i++)
            {
                if (pars[i].IsOut) continue;
                var t = pars[i].ParameterType;
                // A List<int> or a configuration takes every remaining argument, so it only works
                // as the last input parameter; a non-numeric id throws FormatException.
                if (t == typeof(List<int>)) { values[i] = rest.Skip(a).Select(int.Parse).ToList(); a = rest.Length; }
                else if (t == typeof(LandeFenConfiguration)) { values[i] = MkConfig(gw, rest.Skip(a)); a = rest.Length; }
                else values[i] = Convert(a < rest.Length ? rest[a++] : null, t);
            }

            // Invoke copies out values back into the values array, which the dump below reads.
            var result = (ApiResult)method.Invoke(gw, values);
            Console.WriteLine("ApiResult: " + result + " (" + (int)result + ")");
            Console.WriteLine("LastErrorDetails: " + gw.LastErrorDetails);
            for (int i = 0; i < pars.Length; i++)
                if (pars[i].IsOut)
                    Dump(pars[i].Name, values[i], "");
            return (int)result;
        }

        static object Convert(string s, Type t)
        {
            // Strings return before the null check, so a missing string argument is passed as
            // null.
            if (t == typeof(string)) return s;
            // A missing value-type argument becomes its zero value, e.g. 0 or false.
            if (s == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            // Accepts a name in any case or a number; an undefined number still parses.
            if (t.IsEnum) return Enum.Parse(t, s, true);
            // Anything but "1" or "true" is false, so "yes" gives false.
            if (t == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            // DateTime.Parse and ChangeType below both use the current culture.
            if (t == typeof(DateTime)) return DateTime.Parse(s);
            if (t == typeof(List<string>)) return s.Split('|').ToList();
            return System.Convert.ChangeType(s, t);
        }

        // Starts from the service's configuration, so only the named fields change.
        static LandeFenConfiguration MkConfig(ICoreAntiVirusGateway gw, IEnumerable<string> pairs)
        {
            LandeFenConfiguration cfg;
            // On failure cfg comes back null, so a fresh one is built with empty lists that
            // SetConfiguration can join.
            if (gw.GetConfiguration(out cfg) != ApiResult.Success)
                cfg = new LandeFenConfiguration { ExcludedPathsFromScan = new List<string>(), ExcludedFileExtensions = new List<string>(), ExcludedProcesses = new List<string>() };
            foreach (var pair in pairs)
            {
                // Splitting at the first '=' lets the value contain '=', e.g. "A=b=c" sets A to
                // "b=c".
                var kv = pair.Split(new[] { '=' }, 2);
                object target = cfg;
                var f = typeof(LandeFenConfiguration).GetField(kv[0]);
                // Top-level fields take precedence over a ScheduledScanParams field of the same
                // name; only public fields are found.
                if (f == null) { f = typeof(ScheduledScanParams).GetField(kv[0]); target = cfg.ScheduledScanParameters; }
                if (f == null) throw new ArgumentException("unknown configuration field " + kv[0]);
                // A bare "Field" converts "", which gives "" for strings, a one-element list for
                // lists, false for bools, and an exception for numbers, enums and dates.
                f.SetValue(target, Convert(kv.Length > 1 ? kv[1] : "", f.FieldType));
            }
            return cfg;
        }

        static void Dump(string name, object v, string indent)
        {
            // Strings are handled here before the IEnumerable check, which would otherwise list
            // their characters.
            if (v == null || v is string || v.GetType().IsPrimitive || v is Enum || v is DateTime)
            {
                Console.WriteLine(indent + name + ": " + (v ?? "(null)"));
                return;
            }
            if (v is IEnumerable list)
            {
                var items = list.Cast<object>().ToList();
                Console.WriteLine(indent + name + ": " + items.Count + " item(s)");
                for (int i = 0; i < items.Count; i++)
                    Dump("[" + i + "]", items[i], indent + "  ");
                return;
            }
            Console.WriteLine(indent + name + ":");
            // Any other object prints its public instance fields and properties, recursively.
            foreach (var m in v.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance).Where(m => m is FieldInfo || m is PropertyInfo))
                Dump(m.Name, m is FieldInfo fi ? fi.GetValue(v) : ((PropertyInfo)m).GetValue(v), indent + "  ");
        }
    }
}
