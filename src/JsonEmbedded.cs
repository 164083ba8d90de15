/*
 * Converts objects to JSON text and back by reflecting over CLR types at run time. SerializeObject
 * sends the value through WriteValue. WriteValue writes strings, booleans, enums and a fixed set
 * of numeric types directly, and any other IEnumerable as an array. Everything else becomes an
 * object whose members JsonMembers.Of finds and caches per type. DeserializeObject runs ReadValue,
 * a recursive parser that shares one text index with ReadString and SkipWs and lets the expected
 * type at each level choose member types, element types and number handling. ConvertToType then
 * adapts each parsed member or element value before JsonMember stores it, and the two attributes
 * control per-member exclusion and skipping of null or default values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

// 轻量 JSON 序列化器：类型结构在运行时反射推断。
//   * 类型的 public instance 字段 + 公开可读写属性
//   * 名称 = CLR 成员名
//   * 嵌套 class 必须有无参构造
//   * 支持 ShouldSerialize{Member}() 约定

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 属性级特性，形状语义兼容 Newtonsoft.Json.JsonPropertyAttribute。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
                    AllowMultiple = false, Inherited = true)]
    internal sealed class JsonPropertyAttribute : Attribute
    {
        private string _name;
        /// <summary>
        /// Both settings default to Include, so a bare attribute changes nothing. Ignore on
        /// NullValueHandling drops members whose value is null. Ignore on DefaultValueHandling
        /// drops value-type members equal to their type's default, such as 0, false or an enum's
        /// zero value.
        /// </summary>
        private NullValueHandling _nullValueHandling = NullValueHandling.Include;
        private DefaultValueHandling _defaultValueHandling = DefaultValueHandling.Include;

        public JsonPropertyAttribute() { }
        public JsonPropertyAttribute(string name) { this._name = name; }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public NullValueHandling NullValueHandling
        {
            get { return _nullValueHandling; }
            set { _nullValueHandling = value; }
        }

        public DefaultValueHandling DefaultValueHandling
        {
            get { return _defaultValueHandling; }
            set { _defaultValueHandling = value; }
        }
    }

    /// <summary>
    /// 忽略一个字段/属性的序列化。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
                    AllowMultiple = false, Inherited = true)]
    internal sealed class JsonIgnoreAttribute : Attribute
    {
    }

    /// <summary>
    /// JsonConvert 最小子集：SerializeObject / DeserializeObject。
    /// </summary>
    internal static class JsonConvert
    {
        public static string SerializeObject(object value)
        {
            return SerializeObject(value, Formatting.None);
        }

        /// <summary>
        /// Any setting other than None turns on indentation: each element or member starts a new
        /// line with two spaces per nesting level, and a space follows each colon. A null root
        /// gives the text null.
        /// </summary>
        public static string SerializeObject(object value, Formatting formatting)
        {
            if (value == null) return "null";
            var indent = formatting != Formatting.None;
            var sb = new StringBuilder(512);
            WriteValue(sb, value, 0, indent);
            return sb.ToString();
        }

        /// <summary>
        /// Blank input yields null, which the cast cannot unbox when T is a non-nullable value
        /// type; otherwise the cast throws when the parsed value is not a T.
        /// </summary>
        public static T DeserializeObject<T>(string json)
        {
            return (T)DeserializeObject(json, typeof(T));
        }

        /// <summary>
        /// Only the first JSON value is read, and any text after it is left unexamined. The root
        /// value gets no ConvertToType pass, unlike member and element values.
        /// </summary>
        public static object DeserializeObject(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            int i = 0;
            SkipWs(json, ref i);
            return ReadValue(json, ref i, type, null);
        }

        // ---------------------------------------------------------------
        // 序列化
        // ---------------------------------------------------------------
        private static void WriteValue(StringBuilder sb, object v, int depth, bool indent)
        {
            if (v == null) { sb.Append("null"); return; }
            Type t = v.GetType();

            // Strings must be caught before the IEnumerable branch below, which would otherwise
            // write them as arrays of characters.
            if (t == typeof(string))
            {
                WriteString(sb, (string)v); return;
            }
            // Only these exact runtime types get boolean or number text; other value types such as
            // short or decimal fall through to the collection and member branches.
            if (t == typeof(bool))   { sb.Append(((bool)v) ? "true" : "false"); return; }
            if (t == typeof(int))    { sb.Append(((int)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(uint))   { sb.Append(((uint)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(long))   { sb.Append(((long)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { WriteDouble(sb, (double)v); return; }
            if (t == typeof(float))  { WriteFloat(sb, (float)v); return; }
            if (t == typeof(byte))   { sb.Append(((byte)v).ToString(CultureInfo.InvariantCulture)); return; }
            // Enums are written as their numeric value, so a member equal to 3 writes 3 and never
            // its name; reading accepts either a number or a quoted name.
            if (t.IsEnum)            { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }

            // 数组 / List
            Type elemT;
            // Any IEnumerable, including dictionaries and sets, is written as a JSON array of
            // whatever its enumerator yields.
            IEnumerable enumerable = GetEnumerable(v, out elemT);
            if (enumerable != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (var item in enumerable)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    if (indent) { sb.Append('\n'); Indent(sb, depth + 1); }
                    if (item == null) sb.Append("null");
                    else WriteValue(sb, item, depth + 1, indent);
                }
                // The closing bracket returns to the outer level only when an item was written, so
                // an empty collection prints [] even when indenting.
                if (indent && !first) { sb.Append('\n'); Indent(sb, depth); }
                sb.Append(']');
                return;
            }

            // 普通对象（含嵌套 class）
            var members = JsonMembers.Of(t);
            // A type with no public fields and no readable and writable properties left after
            // JsonIgnore prints {}.
            if (members.Length == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            bool firstProp = true;
            for (int k = 0; k < members.Length; k++)
            {
                var mb = members[k];
                // The value is read before any skip check, so getters of skipped members still
                // run. Default skipping only applies to boxed value types: with Ignore, an int 0
                // or a false bool is left out, while an empty string or empty list is never
                // treated as a default.
                object val = mb.Get(v);

                // ShouldSerialize{成员名}() 返回 false 时跳过
                if (mb.ShouldSerialize != null && !JsonMembers.ShouldSerialize(v, mb.ShouldSerialize))
                    continue;

                // 值类型默认值跳过
                if (val != null && val.GetType().IsValueType && val.Equals(Activator.CreateInstance(val.GetType())) &&
                    mb.Defaults == DefaultValueHandling.Ignore)
                    continue;
                // Null 跳过
                if (val == null && mb.Nulls == NullValueHandling.Ignore)
                    continue;

                // Commas are driven by firstProp rather than k, so members skipped above leave no
                // stray commas.
                if (!firstProp) sb.Append(',');
                firstProp = false;
                if (indent) { sb.Append('\n'); Indent(sb, depth + 1); }
                // The key is the CLR member name with its case kept, as set up in JsonMembers.Of.
                WriteString(sb, mb.Name);
                sb.Append(':');
                if (indent) sb.Append(' ');
                if (val == null) sb.Append("null");
                else WriteValue(sb, val, depth + 1, indent);
            }
            if (indent && !firstProp) { sb.Append('\n'); Indent(sb, depth); }
            sb.Append('}');
        }

        // ---------------------------------------------------------------
        // 反序列化
        // ---------------------------------------------------------------
        private static object ReadValue(string s, ref int i, Type targetType, Type enclosingType)
        {
            // Reads one value starting at i and leaves i just past it; running out of text yields
            // null.
            SkipWs(s, ref i);
            if (i >= s.Length) return null;

            // 对象
            if (s[i] == '{')
            {
                // Only types with members are instantiated, which needs a public parameterless
                // constructor. For typeof(object), used for unknown keys, there are no members, so
                // the object is parsed just to move past it and null is returned.
                var members = JsonMembers.Of(targetType);
                var obj = members.Length > 0 ? Activator.CreateInstance(targetType) : null;
                i++; // {
                while (true)
                {
                    SkipWs(s, ref i);
                    if (i >= s.Length) break;
                    if (s[i] == '}') { i++; break; }
                    // Commas are skipped rather than required, so {"a":1 "b":2} still sets both
                    // members.
                    if (s[i] == ',') { i++; continue; }

                    string key = ReadString(s, ref i);
                    SkipWs(s, ref i);
                    // The character after the key is taken to be the colon and stepped over
                    // without being checked.
                    i++; // :

                    // 在成员数组里按 Name 匹配（旧数据可能有额外 key，直接忽略）
                    Type childType = typeof(object);
                    for (int j = 0; j < members.Length; j++)
                    {
                        if (members[j].Name == key)
                        {
                            childType = members[j].ValueType;
                            break;
                        }
                    }
                    object val = ReadValue(s, ref i, childType, targetType);
                    if (obj == null) continue;

                    // The member is looked up again to store the value; if a key repeats, the
                    // later value overwrites the earlier one.
                    for (int j = 0; j < members.Length; j++)
                    {
                        if (members[j].Name != key) continue;
                        if (members[j].CanWrite)
                            members[j].Set(obj, ConvertToType(val, members[j].ValueType));
                        break;
                    }
                }
                return obj;
            }

            // 数组
            if (s[i] == '[')
            {
                // Elements are first gathered as objects and then copied into the requested shape.
                // The element type is the array's element type or a generic type's first type
                // argument, and typeof(object) otherwise.
                var list = new List<object>();
                Type itemType = typeof(object);
                if (targetType.IsArray) itemType = targetType.GetElementType();
                else if (targetType.IsGenericType) itemType = targetType.GetGenericArguments()[0];
                i++;
                while (true)
                {
                    SkipWs(s, ref i);
                    if (i >= s.Length) break;
                    if (s[i] == ']') { i++; break; }
                    if (s[i] == ',') { i++; continue; }
                    int at = i;
                    list.Add(ReadValue(s, ref i, itemType, enclosingType));
                    // A value that reads nothing would never move past its text.
                    if (i == at) throw new FormatException("JSON: unexpected '" + s[i] + "' at " + i);
                }
                // Each element is converted to the element type before storing; SetValue throws if
                // the result still does not fit.
                if (targetType.IsArray)
                {
                    var elemType = targetType.GetElementType();
                    var arr = Array.CreateInstance(elemType, list.Count);
                    for (int k = 0; k < list.Count; k++)
                        arr.SetValue(ConvertToType(list[k], elemType), k);
                    return arr;
                }
                // List 或 IEnumerable 等，按 targetType 构建
                if (targetType.IsGenericType)
                {
                    var gtype = targetType.GetGenericTypeDefinition();
                    // List<T> and these three interfaces all receive a new List<T>; any other
                    // target, generic or not, gets the plain List<object>.
                    if (gtype == typeof(List<>) || gtype == typeof(IEnumerable<>) ||
                        gtype == typeof(ICollection<>) || gtype == typeof(IList<>))
                    {
                        var elem = targetType.GetGenericArguments()[0];
                        var lt = typeof(List<>).MakeGenericType(elem);
                        var l = Activator.CreateInstance(lt);
                        var addMethod = lt.GetMethod("Add");
                        for (int k = 0; k < list.Count; k++)
                            addMethod.Invoke(l, new[] { ConvertToType(list[k], elem) });
                        return l;
                    }
                }
                return list;
            }

            // 字符串
            if (s[i] == '"')
            {
                // Quoted values are converted by target type. For an int member "42" gives 42 and
                // "4x" gives 0. Bools are true only for the exact texts true, 1 and on. Enum names
                // match ignoring case, and unknown names give null. Other targets keep the string.
                string str = ReadString(s, ref i);
                if (targetType == typeof(string)) return str;
                if (targetType == null) return str;
                if (targetType == typeof(bool))
                    return str == "true" || str == "1" || str == "on";
                if (targetType == typeof(int))
                {
                    int n;
                    return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
                }
                if (targetType == typeof(double))
                {
                    double dv;
                    return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out dv) ? dv : 0;
                }
                if (targetType.IsEnum)
                {
                    try { return Enum.Parse(targetType, str, true); }
                    catch { return null; }
                }
                return str;
            }
            // 数字 / 布尔 / null
            int len = s.Length - i;
            string word;
            // Literals are matched as exact prefixes before numbers and keep their own type
            // whatever the target; a true read for an int member later becomes 1 in ConvertToType.
            if (len >= 4 && s.Substring(i, 4) == "null")  { i += 4; return null; }
            if (len >= 5 && s.Substring(i, 5) == "false") { i += 5; return false; }
            if (len >= 4 && s.Substring(i, 4) == "true")  { i += 4; return true; }

            // Digits, signs, dots and exponent letters are gathered without checking their order,
            // so 1-2 is one word that then fails to parse.
            int start = i;
            while (i < s.Length)
            {
                char c = s[i];
                if ((c >= '0' && c <= '9') || c == '-' || c == '+' || c == '.' || c == 'e' || c == 'E')
                    i++;
                else break;
            }
            word = s.Substring(start, i - start);
            // When no number character was found, i has not moved and the word is treated as 0;
            // the array branch turns that lack of progress into a FormatException.
            if (word.Length == 0) word = "0";

            // For int targets, 12 gives 12, 1e3 gives 1000 through the double path, and 2.5 gives
            // 2 because Math.Round rounds to even.
            if (targetType == typeof(int))
            {
                if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)) return x;
                double dn; if (double.TryParse(word, System.Globalization.NumberStyles.Float,
                        CultureInfo.InvariantCulture, out dn)) return (int)Math.Round(dn);
                return 0;
            }
            // Any word other than the exact text 0 is true, so 0.0 reads as true.
            if (targetType == typeof(bool))
                return word != "0";
            // Enum numbers are truncated toward zero, so 2.9 gives the value 2; unparsable text
            // gives 0.
            if (targetType.IsEnum)
                return Enum.ToObject(targetType, double.TryParse(word,
                    System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double _)
                    ? (object)(int)double.Parse(word, CultureInfo.InvariantCulture) : 0);
            // With no earlier target match, -5 becomes the double -5.0 while 5 stays an int.
            if (word.Contains(".") || word.Contains("e") || word.Contains("E") || word.StartsWith("-"))
                return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    ? d : 0;
            // Non-negative integers become int, or long beyond the int range. Other text gives 0.
            return int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x2)
                ? x2 : long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out long x3) ? (object)x3 : 0;
        }

        /// <summary>
        /// Expects i on the opening quote and returns an empty string without moving if it is not
        /// there. Otherwise i ends just past the closing quote, or at the end of the text when the
        /// string is unterminated. Escapes other than n, r, t and u keep the escaped character, so
        /// \" and \\ work but \b yields b.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            if (s[i] != '"') return "";
            i++;
            var sb = new StringBuilder();
            int backslash = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"' && backslash == 0) { i++; break; }
                if (c == '\\' && backslash == 0) backslash = 1;
                else if (backslash > 0)
                {
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture, out code))
                            {
                                sb.Append((char)code);
                                i += 4;
                            }
                            else sb.Append(c);
                            break;
                        default: sb.Append(c); break;
                    }
                    backslash = 0;
                }
                else { sb.Append(c); backslash = 0; }
                i++;
            }
            return sb.ToString();
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static void Indent(StringBuilder sb, int depth)
        {
            for (int k = 0; k < depth; k++) sb.Append("  ");
        }

        private static void WriteString(StringBuilder sb, string v)
        {
            sb.Append('"');
            foreach (var c in v)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private static void WriteDouble(StringBuilder sb, double d)
        {
            // NaN and infinities have no JSON number form, so they are written as null and read
            // back as null.
            if (double.IsInfinity(d) || double.IsNaN(d)) { sb.Append("null"); return; }
            // Whole values under 1e16 in magnitude print without a fraction, so 3.0 prints as 3,
            // reads back as int 3 and is converted to 3.0 for a double member. Other values use
            // the round-trip R format, so 1e20 prints as 1E+20.
            if (d == Math.Floor(d) && Math.Abs(d) < 1e16)
                sb.Append(((long)d).ToString(CultureInfo.InvariantCulture));
            else
                sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }
        private static void WriteFloat(StringBuilder sb, float f)
        {
            if (float.IsInfinity(f) || float.IsNaN(f)) { sb.Append("null"); return; }
            // Same rule as WriteDouble with a 1e7 bound and an int cast, so 2.0f prints 2.
            if (f == Math.Floor(f) && Math.Abs(f) < 1e7)
                sb.Append(((int)f).ToString(CultureInfo.InvariantCulture));
            else
                sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Converts the listed pairs and any number to another numeric type. For example, an int
        /// becomes a double or a byte, and a double becomes an int rounded to even (2.5 gives 2).
        /// Anything else is returned as it is.
        /// </summary>
        private static object ConvertToType(object v, Type t)
        {
            if (v == null) return null;
            // Values already of the target type pass through, so a List<object> built for another
            // collection type is returned unchanged.
            if (t.IsInstanceOfType(v)) return v;
            if (t == typeof(double) && v is float f) return (double)f;
            if (t == typeof(double) && v is int i) return (double)i;
            if (t == typeof(float) && v is double d) return (float)d;
            if (t == typeof(int) && v is double d2) return (int)Math.Round(d2);
            if (t == typeof(string) && v is double d3) return d3.ToString(CultureInfo.InvariantCulture);
            if (t == typeof(int) && v is bool b) return b ? 1 : 0;
            // Remaining primitive targets go through Convert.ChangeType, which throws
            // OverflowException when the value does not fit, such as int 300 for a byte.
            if (t.IsPrimitive && (v is int || v is long || v is double)) return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            return v;
        }

        /// <summary>
        /// Any IEnumerable qualifies; strings never reach here because WriteValue handles them
        /// first.
        /// </summary>
        private static IEnumerable GetEnumerable(object v, out Type elem)
        {
            elem = null;
            if (v is IEnumerable en) return en;
            return null;
        }
    }

    /// <summary>
    /// 单个可序列化成员的元数据（缓存用）。
    /// </summary>
    internal sealed class JsonMember
    {
        /// <summary>
        /// Name is the JSON key, and JsonMembers.Of sets it equal to MemberName. Exactly one of
        /// Field and Prop is set, and ShouldSerialize is null when no matching method exists.
        /// </summary>
        public string Name;
        public string MemberName;
        public FieldInfo Field;
        public PropertyInfo Prop;
        public NullValueHandling Nulls = NullValueHandling.Include;
        public DefaultValueHandling Defaults = DefaultValueHandling.Include;
        public MethodInfo ShouldSerialize;
        public Type ValueType;

        /// <summary>
        /// Fields always count as writable; Of admits only properties that can be both read and
        /// written.
        /// </summary>
        public bool CanWrite => Field != null || (Prop != null && Prop.CanWrite);
        
        public object Get(object target) => Field != null ? Field.GetValue(target) : Prop.GetValue(target, null);
        public void Set(object target, object value)
        {
            if (Field != null) Field.SetValue(target, value);
            else Prop.SetValue(target, value, null);
        }
    }

    /// <summary>
    /// 运行时为任意类型动态探测可序列化成员。
    /// 枚举规则：
    /// 1. public instance 字段;
    /// 2. 公开可读可写的 public instance 属性;
    /// 3. 名称为 CLR 成员名；标记 JsonIgnore 的成员跳过。
    /// </summary>
    internal static class JsonMembers
    {
        /// <summary>
        /// Filled on the first request for each type; later calls return the same array, so callers
        /// must not modify it.
        /// </summary>
        private static readonly Dictionary<Type, JsonMember[]> _cache = new Dictionary<Type, JsonMember[]>();

        public static JsonMember[] Of(Type type)
        {
            JsonMember[] cached;
            if (_cache.TryGetValue(type, out cached)) return cached;

            // 先列出所有成员
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            var total = new List<MemberInfo>();
            foreach (var f in fields) total.Add(f);
            foreach (var p in props)
                if (p.CanRead && p.CanWrite) total.Add(p);
            // Fields and properties are merged and ordered by name ignoring case, so JSON keys
            // come out alphabetically rather than in declaration order; beta and Alpha are written
            // Alpha then beta.
            total.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));

            var members = new List<JsonMember>(total.Count);
            foreach (var mi in total)
            {
                // The attribute lookup also searches inherited attributes.
                if (Attribute.IsDefined(mi, typeof(JsonIgnoreAttribute), true)) continue;

                var field = mi as FieldInfo;
                var prop = mi as PropertyInfo;
                string cn = mi.Name;

                var mb = new JsonMember
                {
                    Name = cn, MemberName = cn,
                    Field = field, Prop = prop,
                    ValueType = field != null ? field.FieldType : prop.PropertyType,
                    // 标记属性
                    Nulls = Attr(mi)?.NullValueHandling ?? NullValueHandling.Include,
                    Defaults = Attr(mi)?.DefaultValueHandling ?? DefaultValueHandling.Include,
                    ShouldSerialize = FindShouldSerialize(type, cn),
                };

                members.Add(mb);
            }

            var arr = members.ToArray();
            _cache[type] = arr;
            return arr;
        }

        private static JsonPropertyAttribute Attr(MemberInfo mi)
        {
            return (JsonPropertyAttribute)Attribute.GetCustomAttribute(mi, typeof(JsonPropertyAttribute));
        }

        // 从类型中找与成员名匹配的 ShouldSerialize{Member} 方法
        private static MethodInfo FindShouldSerialize(Type type, string memberName)
        {
            // Only public, parameterless instance methods with the exact case-sensitive name are
            // found; for _count the names tried are ShouldSerialize_count and then
            // ShouldSerializecount.
            var m1 = type.GetMethod("ShouldSerialize" + memberName,
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (m1 != null) return m1;
            // 成员名以下划线开头时，也匹配去掉下划线后的名称
            if (memberName.Length > 0 && memberName[0] == '_')
            {
                var m2 = type.GetMethod("ShouldSerialize" + memberName.Substring(1),
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (m2 != null) return m2;
            }
            return null;
        }

        /// <summary>
        /// The cast requires the method to return bool; exceptions it throws propagate from Invoke
        /// wrapped in a TargetInvocationException.
        /// </summary>
        public static bool ShouldSerialize(object target, MethodInfo mi)
        {
            var ptypes = mi.GetParameters();
            if (ptypes.Length == 0) return (bool)mi.Invoke(target, null);
            return false;
        }
    }
}
