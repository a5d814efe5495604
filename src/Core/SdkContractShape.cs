/*
 * Reduces an assembly's public surface to sorted text lines and checks another assembly against
 * such a list. Describe writes lines for exported types, interfaces, methods, constructors and
 * fields, plus one line with the exact method set of three named interfaces. Fingerprint hashes a
 * list. Supports first compares that hash, then describes only the types the list names and
 * requires every listed line to appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ZenraLor.Loyalty.Core
{
    public static class SdkContractShape
    {
        public static string[] Describe(Assembly assembly, string[] typeNames = null)
        {
            var lines = new List<string>();
            // Null means every exported type; otherwise only types whose FullName is listed,
            // compared ordinally.
            var included = typeNames == null ? null : new HashSet<string>(typeNames, StringComparer.Ordinal);
            foreach (var type in assembly.GetExportedTypes())
            {
                if (included != null && !included.Contains(type.FullName)) continue;
                var owner = TypeName(type);
                // Type line: kind and base type, e.g. T:Ns.Foo:class:System.Object; interfaces
                // have no base type, which TypeName renders as empty.
                lines.Add("T:" + owner + ":" + (type.IsInterface ? "interface" : type.IsValueType ? "value" : "class") + ":" + TypeName(type.BaseType));
                foreach (var contract in type.GetInterfaces()) lines.Add("I:" + owner + ":" + TypeName(contract));
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (var method in methods) lines.Add("M:" + owner + ":" + Method(method));
                foreach (var ctor in type.GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    lines.Add("C:" + owner + ":" + Parameters(ctor));
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    lines.Add("F:" + owner + ":" + field.Name + ":" + TypeName(field.FieldType) + ":" + field.IsStatic +
                        (field.IsLiteral ? ":" + Convert.ToString(field.GetRawConstantValue(), System.Globalization.CultureInfo.InvariantCulture) : ""));
                // For these interfaces the whole method set becomes one line, so a required list
                // containing it fails when a method is added, not only when one is missing.
                if (type.IsInterface && (type.Name == "IFrontPlugin" || type.Name == "IPaymentProcessor" || type.Name == "IChequeTaskProcessor"))
                    lines.Add("E:" + owner + ":" + string.Join(";", methods.Select(Method).OrderBy(x => x, StringComparer.Ordinal)));
            }
            // Distinct and ordinal sorting make the output independent of reflection order, which
            // Fingerprint depends on.
            return lines.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        public static string Fingerprint(string[] required)
        {
            // Lines are joined with \n plus a trailing \n, hashed with SHA-256 and written as 64
            // lowercase hex digits.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", required) + "\n"))).Replace("-", "").ToLowerInvariant();
        }

        public static bool Supports(Assembly actual, string[] required, string fingerprint)
        {
            if (required == null || required.Length == 0 || Fingerprint(required) != fingerprint) return false;
            // Recovers owner type names: drop the two-character prefix, keep up to the first
            // colon, cut any generic argument list; e.g. M:Ns.Box`1[!0]:... gives Ns.Box`1, that
            // type's FullName.
            var names = required.Select(row => row.Substring(2).Split(':')[0].Split('[')[0]).Distinct(StringComparer.Ordinal).ToArray();
            var available = new HashSet<string>(Describe(actual, names), StringComparer.Ordinal);
            // Extra members in the actual assembly are allowed, but every required line must
            // appear verbatim.
            return required.All(available.Contains);
        }

        private static string Method(MethodInfo method)
        {
            // Name with generic arity, parameters, return type, then static and abstract flags,
            // e.g. Run`0(System.String:False):System.Void:False:True.
            return method.Name + "`" + method.GetGenericArguments().Length + Parameters(method) + ":" + TypeName(method.ReturnType) + ":" + method.IsStatic + ":" + method.IsAbstract;
        }

        private static string Parameters(MethodBase method)
        {
            // Each parameter is its type name plus whether it is out; ref parameters show as a
            // by-ref type ending in &.
            return "(" + string.Join(",", method.GetParameters().Select(x => TypeName(x.ParameterType) + ":" + x.IsOut)) + ")";
        }

        private static string TypeName(Type type)
        {
            if (type == null) return "";
            // Generic parameters are positional, !0 for a type's first and !!0 for a method's, so
            // renaming them doesn't change the line.
            if (type.IsGenericParameter) return (type.DeclaringMethod == null ? "!" : "!!") + type.GenericParameterPosition;
            if (type.IsByRef) return TypeName(type.GetElementType()) + "&";
            if (type.IsPointer) return TypeName(type.GetElementType()) + "*";
            // Rank is written with commas: int[] gives System.Int32[], int[,] gives
            // System.Int32[,].
            if (type.IsArray) return TypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            // Constructed generics use the definition's name plus rendered arguments, e.g.
            // List<string> gives System.Collections.Generic.List`1[System.String].
            if (type.IsGenericType) return type.GetGenericTypeDefinition().FullName + "[" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + "]";
            return type.FullName;
        }
    }
}
