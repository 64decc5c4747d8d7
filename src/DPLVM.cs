/*
 * Loads instructions written by DPLCompiler and runs them on a stack of boxed values, which are
 * doubles or strings. Run steps a program counter through the list, and variables persist in a
 * dictionary until Initialize is called. Calls go either to a built-in print or to public static
 * methods that LoadPlugins gathers from plugin assemblies. Truth is numeric: comparisons push 1.0
 * or 0.0, and conditional jumps treat 0.0 and the empty string as false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Slyde
{
    public class DPLVM
    {
        /// <summary>
        /// This list is static, so plugin types accumulate across every instance until ClearPlugins
        /// is called.
        /// </summary>
        private static List<Type> plugins = new List<Type>();
        private Dictionary<string, MethodInfo> functions = new Dictionary<string, MethodInfo>();
        private Dictionary<string, object> variables = new Dictionary<string, object>();
        private Stack<object> stack = new Stack<object>();
        private List<string[]> code = new List<string[]>();

        public static void ClearPlugins() => plugins.Clear();

        public static void LoadPlugins(string dir, DPLVM vm)
        {
            // Types from each DLL are appended, then every listed type is registered into this
            // instance. A later method with the same name replaces an earlier one, so overloads
            // cannot coexist.
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*.dll"))
                {
                    plugins.AddRange(Assembly.LoadFrom(file).GetExportedTypes());
                }
            }
            foreach (Type type in plugins)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    vm.functions[method.Name] = method;
                }
            }
        }

        /// <summary>
        /// Leaves the loaded code untouched, so the same program can run again from fresh state.
        /// </summary>
        public void Initialize()
        {
            variables.Clear();
            stack.Clear();
        }

        public void Load(string path)
        {
            code.Clear();
            // The path is trimmed, so a trailing space does not stop the file from opening.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path.Trim())))
            {
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    code.Add(new[] { reader.ReadString(), reader.ReadString() });
                }
            }
        }

        public void Run()
        {
            for (int pc = 0; pc < code.Count; pc++)
            {
                string arg = code[pc][1];
                switch (code[pc][0])
                {
                    case "num": stack.Push(double.Parse(arg, CultureInfo.InvariantCulture)); break;
                    case "str": stack.Push(arg); break;
                    case "store": variables[arg] = stack.Pop(); break;
                    case "pop": stack.Pop(); break;
                    // Targets are absolute indexes, and subtracting one offsets the loop's
                    // increment.
                    case "jump": pc = int.Parse(arg) - 1; break;
                    case "neg": stack.Push(-Number(stack.Pop())); break;
                    case "load": stack.Push(variables.TryGetValue(arg, out object value) ? value : throw new Exception("unknown variable " + arg)); break;
                    case "call": stack.Push(Call(arg)); break;
                    case "jumpf":
                        object condition = stack.Pop();
                        // Only exactly "" or 0.0 counts as false; "0", NaN and every other value
                        // run the body.
                        pc = condition.Equals("") || condition.Equals(0.0) ? int.Parse(arg) - 1 : pc;
                        break;
                    case "bin":
                        // The right operand was pushed last, so it comes off first.
                        object right = stack.Pop();
                        stack.Push(Binary(arg, stack.Pop(), right));
                        break;
                }
            }
        }

        private object Call(string name)
        {
            // The compiler pushes the argument count last, as a double.
            object[] args = new object[(int)(double)stack.Pop()];
            // Pops in reverse so the arguments end up in source order.
            for (int i = args.Length - 1; i >= 0; i--)
            {
                args[i] = stack.Pop();
            }
            if (name == "print")
            {
                Console.WriteLine(string.Join(" ", Array.ConvertAll(args, Text)));
                // print returns 0.0 so that a call statement still leaves a value for pop.
                return 0.0;
            }
            MethodInfo method = functions.TryGetValue(name, out MethodInfo found) ? found : throw new Exception("unknown function " + name);
            ParameterInfo[] parameters = method.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument is converted to its parameter's type, for example a double to an
                // int parameter.
                args[i] = Convert.ChangeType(args[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
            }
            object result = method.Invoke(null, args);
            // Results other than strings become doubles, and a null result becomes 0.0.
            return result is string ? result : Number(result ?? 0.0);
        }

        private static object Binary(string op, object a, object b)
        {
            bool text = a is string || b is string;
            switch (op)
            {
                case "+": return text ? (object)(Text(a) + Text(b)) : Number(a) + Number(b);
                case "-": return Number(a) - Number(b);
                case "*": return Number(a) * Number(b);
                case "/": return Number(a) / Number(b);
                case "%": return Number(a) % Number(b);
                // Equals compares type as well as value, so 1 == "1" gives 0.
                case "==": return a.Equals(b) ? 1.0 : 0.0;
                case "!=": return a.Equals(b) ? 0.0 : 1.0;
            }
            // If either side is text, both sides are compared ordinally as strings, so "b" > "a"
            // gives 1.
            int order = text ? string.CompareOrdinal(Text(a), Text(b)) : Number(a).CompareTo(Number(b));
            bool holds = op == "<" ? order < 0 : op == ">" ? order > 0 : op == "<=" ? order <= 0 : order >= 0;
            return holds ? 1.0 : 0.0;
        }

        private static double Number(object value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
