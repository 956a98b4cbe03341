// Stand-in for the engine's JsonUtility: writes and reads the serialized fields (public or [SerializeField]) of plain objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            object target = Activator.CreateInstance(type, true);
            return Fill(target, Parse(json));
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Object.IsSerialized(f)) yield return f;
        }

        // ---- writer ----

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n');
            sb.Append(' ', depth * 4);
        }

        static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) WriteString(sb, (string)value ?? "");
            else if (type == typeof(bool)) sb.Append((bool)value ? "true" : "false");
            else if (type.IsEnum) sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            else if (type == typeof(float)) sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(char)) sb.Append((int)(char)value);
            else if (type.IsPrimitive) sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (typeof(Object).IsAssignableFrom(type))
                sb.Append("{\"instanceID\":").Append(value is Object o && o ? o.GetInstanceID() : 0).Append('}');
            else if (type.IsArray || Object.IsList(type))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, item, element, pretty, depth + 1);
                    }
                if (!first) NewLine(sb, pretty, depth);
                sb.Append(']');
            }
            else WriteObject(sb, value ?? Activator.CreateInstance(type, true), pretty, depth);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reader: JSON text to dictionaries, lists, strings, numbers (kept as text), booleans and null ----

        sealed class Number
        {
            public string Text;
        }

        static object Parse(string json)
        {
            int i = 0;
            object value = ParseValue(json, ref i);
            SkipSpace(json, ref i);
            if (i != json.Length) throw new ArgumentException("JSON parse error: unexpected text at " + i);
            if (!(value is Dictionary<string, object>)) throw new ArgumentException("JSON must represent an object type.");
            return value;
        }

        static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object ParseValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw new ArgumentException("JSON parse error: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var dict = new Dictionary<string, object>();
                i++;
                SkipSpace(s, ref i);
                // Input that ends right after the opening brace, such as "{", makes this index
                // read past the end and throws IndexOutOfRangeException; Unity reports malformed
                // JSON as an ArgumentException.
                if (s[i] == '}') { i++; return dict; }
                while (true)
                {
                    SkipSpace(s, ref i);
                    string key = ParseString(s, ref i);
                    SkipSpace(s, ref i);
                    Expect(s, ref i, ':');
                    dict[key] = ParseValue(s, ref i);
                    SkipSpace(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return dict;
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++;
                SkipSpace(s, ref i);
                // Input that ends right after the opening bracket throws IndexOutOfRangeException
                // here, not the ArgumentException that Unity gives for a JSON parse error.
                if (s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(ParseValue(s, ref i));
                    SkipSpace(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return list;
                }
            }
            if (c == '"') return ParseString(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == start) throw new ArgumentException("JSON parse error: unexpected character at " + i);
            return new Number { Text = s.Substring(start, i - start) };
        }

        static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new ArgumentException($"JSON parse error: expected '{c}' at {i}");
            i++;
        }

        static string ParseString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            // An unterminated string, such as {"a":"x, runs past the end and throws
            // IndexOutOfRangeException; Unity reports a JSON parse error as an ArgumentException.
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            i++;
            return sb.ToString();
        }

        // ---- reader: parsed values into typed fields ----

        static object Fill(object target, object node)
        {
            if (!(node is Dictionary<string, object> dict)) return target;
            foreach (FieldInfo f in Fields(target.GetType()))
                if (dict.TryGetValue(f.Name, out object value))
                    f.SetValue(target, ToType(value, f.FieldType, f.GetValue(target)));
            return target;
        }

        static object ToType(object node, Type type, object existing)
        {
            if (type == typeof(string)) return node is string s ? s : node is Number n ? n.Text : node?.ToString() ?? "";
            if (type == typeof(bool)) return node is bool b ? b : node is Number bn && bn.Text != "0";
            if (type.IsEnum)
                return node is Number en ? Enum.ToObject(type, long.Parse(en.Text, CultureInfo.InvariantCulture))
                     : node is string es ? Enum.Parse(type, es) : Activator.CreateInstance(type);
            if (type.IsPrimitive)
            {
                string text = node is Number pn ? pn.Text : node is bool pb ? (pb ? "1" : "0") : node as string ?? "0";
                if (type == typeof(float) || type == typeof(double))
                    return Convert.ChangeType(double.Parse(text, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                return Convert.ChangeType(decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            }
            if (typeof(Object).IsAssignableFrom(type)) return existing;
            if (type.IsArray || Object.IsList(type))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = node as List<object> ?? new List<object>();
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int k = 0; k < items.Count; k++) array.SetValue(ToType(items[k], element, null), k);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(ToType(item, element, null));
                return list;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            return Fill(target, node);
        }
    }
}
