/*
 * Reads EWP token text into a tree of ExprNode spans, reports problems in it, and works it out
 * with example values. Parse and ParseSeq build the tree; in condition mode only the <...> spans
 * that ConditionValues finds are parsed, and their positions are shifted into the whole text.
 * Issues walks the tokens inner first, sorts each with Classify or ClassifyText, and adds Issue
 * records, several of them only when SrvOlder finds the server's EWP older than some version.
 * Explain pads the example parameter in Ctx, then hands each outermost token to Resolve, which
 * keeps replacing the innermost <...> with what One gives and adds a line to steps for each. The
 * static s_more flag is cleared before each One call and read right after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UIScriptingForEWP.Model
{
    // Parses EWP token text into a tree and explains it.
    //
    // - Expr.Parse builds a tree of tokens with their nesting and the position of each token.
    //   A token begins at "<" and ends after its ">"; the text between tokens is kept as plain nodes.
    //   The tokens inside a token are its children.
    // - Issues lists the problems of a text, one Issue per problem.
    // - Explain works a text out step by step with example values.
    internal static class Expr
    {
        // How an EWP token looks at a spot in the text.
        public enum Kind { Known, Dynamic, Group, RichText, Unknown }

        /// <summary>
        /// Names that form a whole token without '_'. Split stops before looking for a value when
        /// the whole inner is in this set, and ClassifyText counts a name as Known from here only
        /// when no value follows. Several names (par, pokecount, time, realtime, zdo, pos,
        /// objectcount) also sit in WithValue, so both &lt;time&gt; and &lt;time_HH:mm&gt; are
        /// Known.
        /// </summary>
        public static readonly HashSet<string> Plain = new HashSet<string>(StringComparer.Ordinal)
        { "prefab", "safeprefab", "par", "par0", "par1", "par2", "par3", "par4", "par5", "par6", "par7", "par8", "par9", "day", "ticks", "x", "y", "z", "snap", "pokecount", "time", "realtime", "zdo", "pos", "i", "j", "a", "rad", "deg", "rot", "owner", "connected", "biome", "altbiome", "joints", "pname", "pchar", "pid", "cid", "platform", "pvisible", "objectcount" };

        /// <summary>
        /// Prefix One puts on its note when EWP throws for the token. Resolve tests for it with
        /// StartsWith and drops it before writing the step, so it must stay the first text of the
        /// note.
        /// </summary>
        private const string ErrorMark = "error:";

        // Set while a step is worked out when its result is only an example or
        // can be different in game.
        private static bool s_more;

        // Functions that take a value after the '_'.
        public static readonly HashSet<string> WithValue = new HashSet<string>(StringComparer.Ordinal)
        { "config", "saveconfig", "modconfig", "savemodconfig", "pokecount", "sqrt", "round", "ceil", "floor", "abs", "sin", "cos", "tan", "asin", "acos", "rad2deg", "deg2rad", "rad2vec", "deg2vec", "vec2deg", "vec2rad", "angle", "distance", "dot", "cross", "normalize", "magnitude", "sqrmagnitude", "project", "reflect", "lerp", "vecx", "vecy", "vecz", "atan", "pow", "log", "exp", "min", "max", "add", "sub", "mul", "div", "mod", "iter", "iter2", "addlong", "sublong", "mullong", "divlong", "modlong", "randf", "randi", "random", "randomfloat", "randomint", "hashof", "textof", "len", "lower", "upper", "trim", "left", "right", "mid", "proper", "search", "calcf", "calci", "calcfloat", "calcint", "calclong", "par", "rest", "load", "save", "save++", "save--", "clear", "rank", "small", "large", "eq", "ne", "gt", "ge", "lt", "le", "even", "odd", "findupper", "findlower", "time", "realtime", "key", "globalkey", "string", "float", "int", "long", "bool", "hash", "vec", "quat", "byte", "zdo", "amount", "quality", "durability", "item", "pos", "pdata", "objectcount" };

        // The calc functions: calci, calcint and calclong work in whole numbers
        // (each / drops the decimals), calcf and calcfloat in decimals.
        public static readonly HashSet<string> Math = new HashSet<string>
        { "calcf", "calci", "calcfloat", "calcint", "calclong" };

        /// <summary>
        /// Picks LCalc over DCalc, both in CalcText and in the calc check of Issues. calclong
        /// differs from calci and calcint only later, in that its result is not cast to int.
        /// </summary>
        public static bool WholeMath(string n)
        {
            return n == "calci" || n == "calcint" || n == "calclong";
        }

        // TMP rich text tags: chat formatting, not an EWP function, so the token
        // is kept as written.
        private static readonly HashSet<string> RichText = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "color", "size", "b", "i", "u", "s", "sup", "sub", "mark", "align", "alpha", "cspace", "font", "indent", "line-height", "link", "lowercase", "uppercase", "smallcaps", "margin", "mspace", "noparse", "nobr", "page", "rotate", "space", "sprite", "style", "voffset", "width", "material", "quad", "br" };

        /// <summary>
        /// Parses outside a condition, so any '&lt;' opens a token and a '&gt;' closes one only
        /// inside a token. Example 'a&lt;b&lt;c&gt;&gt;d': text 'a' (0..1), token
        /// '&lt;b&lt;c&gt;&gt;' (1..7) holding text 'b' and token '&lt;c&gt;' (3..6), then text
        /// 'd'. A null text gives an empty list.
        /// </summary>
        public static List<ExprNode> Parse(string text)
        {
            text = text ?? "";
            int i = 0;
            // The top level never ends on a '>', so its closed flag is dropped.
            return ParseSeq(text, ref i, 0, out _);
        }

        // True when the key path ends in 'condition'.
        public static bool IsConditionKey(string path)
        {
            // Keeps the last dotted segment and cuts any index. 'rules[2].condition[0]' gives
            // 'condition[0]', then 'condition', so true; 'a.conditions' and a null path give
            // false.
            string s = path ?? "";
            int dot = s.LastIndexOf('.');
            if (dot >= 0) s = s.Substring(dot + 1);
            int bracket = s.IndexOf('[');
            if (bracket >= 0) s = s.Substring(0, bracket);
            return s == "condition";
        }

        /// <summary>
        /// In a condition only the spans ConditionValues finds are parsed, and the comparison text
        /// around them stays plain nodes. Each span is parsed on its own from 0, so Shift moves it
        /// and its children to where it stands in the whole text. Example '&lt;x&gt; &lt; 5': token
        /// '&lt;x&gt;' at 0..3 and plain ' &lt; 5' at 3..7, where a plain parse would open a second
        /// token at the lone '&lt;'.
        /// </summary>
        public static List<ExprNode> Parse(string text, bool condition)
        {
            if (!condition) return Parse(text);
            text = text ?? "";
            var result = new List<ExprNode>();
            int last = 0;
            foreach (var v in ConditionValues(text))
            {
                // Plain text between the previous span and this one; nothing is added when two
                // spans touch.
                if (v.Key > last) result.Add(new ExprNode { Start = last, End = v.Key, Raw = text.Substring(last, v.Key - last) });
                foreach (var child in Parse(text.Substring(v.Key, v.Value - v.Key)))
                {
                    Shift(child, v.Key);
                    result.Add(child);
                }
                last = v.Value;
            }
            // Text after the last span, or the whole text when there is no span.
            if (last < text.Length) result.Add(new ExprNode { Start = last, End = text.Length, Raw = text.Substring(last) });
            return result;
        }

        // The <...> values inside a condition. A '<' followed by a space, '=' or
        // '>' is a comparison, not a value.
        public static IEnumerable<KeyValuePair<int, int>> ConditionValues(string c)
        {
            // Yields the start and the end just past the '>' of each value, left to right and
            // never overlapping.
            for (int i = 0; i < c.Length; i++)
            {
                // Skips a '<' that ends the text or is followed by white space, '>' or '=', so
                // '<', '<>' and '<=' stay operators; '<x' and '<<' are tried as values.
                if (c[i] != '<' || i + 1 >= c.Length || char.IsWhiteSpace(c[i + 1]) || c[i + 1] == '>' || c[i + 1] == '=') continue;
                int depth = 0, end = -1;
                // Counts brackets from this '<' so that nesting ends at the matching '>'. For
                // '<a_<b>>' the first '>' drops the depth to 1 and the second to 0, which ends the
                // value after it.
                for (int k = i; k < c.Length; k++)
                {
                    if (c[k] == '<') depth++;
                    else if (c[k] == '>') if (--depth == 0) { end = k + 1; break; }
                }
                // With no matching '>', this '<' is skipped and the scan tries the next character,
                // so a later '<' can still start a value.
                if (end < 0) continue;
                yield return new KeyValuePair<int, int>(i, end);
                // Resumes just after the value (the loop adds 1), so tokens inside it are not
                // yielded again.
                i = end - 1;
            }
        }

        /// <summary>
        /// Adds off to the span of a node and, recursively, to the spans of all its children.
        /// </summary>
        private static void Shift(ExprNode n, int off)
        {
            n.Start += off;
            n.End += off;
            foreach (var c in n.Children) Shift(c, off);
        }

        /// <summary>
        /// Reads from i until the text ends or, below the top, until the '&gt;' that closes the
        /// token the caller began; i is left after that '&gt;'. Each '&lt;' recurses one level
        /// deeper, so the nested call parses a token's children. A token whose text runs out has
        /// Closed false and spans to the end: '&lt;a' gives token '&lt;a' holding text 'a'. Nodes
        /// found here get depth, and a token's children get depth + 1.
        /// </summary>
        private static List<ExprNode> ParseSeq(string s, ref int i, int depth, out bool closedByGt)
        {
            var nodes = new List<ExprNode>();
            closedByGt = false;
            int textStart = i;
            while (i < s.Length)
            {
                char ch = s[i];
                if (ch == '<')
                {
                    // Flushes the text before the '<' so the nodes stay in text order.
                    if (i > textStart) nodes.Add(new ExprNode { Start = textStart, End = i, Raw = s.Substring(textStart, i - textStart), Depth = depth });
                    int tokenStart = i;
                    i++;
                    // i points past the '<'; on return it is past the matching '>' or at the end
                    // of the text.
                    var kids = ParseSeq(s, ref i, depth + 1, out bool closed);
                    nodes.Add(new ExprNode { IsToken = true, Start = tokenStart, End = i, Closed = closed, Depth = depth, Children = kids, Raw = s.Substring(tokenStart, i - tokenStart) });
                    textStart = i;
                    continue;
                }
                // At the top level a '>' is plain text, so 'a > b' stays one text node.
                if (ch == '>' && depth > 0)
                {
                    if (i > textStart) nodes.Add(new ExprNode { Start = textStart, End = i, Raw = s.Substring(textStart, i - textStart), Depth = depth });
                    i++;
                    closedByGt = true;
                    return nodes;
                }
                i++;
            }
            // Remaining text; in a nested call, reaching here means the token never closed.
            if (i > textStart) nodes.Add(new ExprNode { Start = textStart, End = i, Raw = s.Substring(textStart, i - textStart), Depth = depth });
            return nodes;
        }

        /// <summary>
        /// Walks the tokens children first. '&lt;a_&lt;b&gt;&gt;' gives '&lt;b&gt;' and then
        /// '&lt;a_&lt;b&gt;&gt;'. The children of an unclosed token are not walked.
        /// </summary>
        public static IEnumerable<ExprNode> AllTokens(List<ExprNode> nodes)
        {
            foreach (var n in nodes) if (n.IsToken)
                {
                    // EWP works out the tokens inside <> first, so those come first.
                    if (n.Closed) foreach (var i in AllTokens(n.Children)) yield return i;
                    yield return n;
                }
        }

        /// <summary>
        /// Gives every token with the parent before its children, including the children of
        /// unclosed tokens; text nodes are skipped.
        /// </summary>
        public static IEnumerable<ExprNode> Flat(List<ExprNode> nodes)
        {
            foreach (var n in nodes)
                if (n.IsToken)
                {
                    yield return n;
                    foreach (var i in Flat(n.Children)) yield return i;
                }
        }

        /// <summary>
        /// The '&lt;' test skips the parse for text with no '&lt;' at all. In a condition, 'x &lt;
        /// 5' has a '&lt;' but no value span, so it gives false.
        /// </summary>
        public static bool HasTokens(string text, bool condition = false)
        { return (text ?? "").IndexOf('<') >= 0 && Parse(text, condition).Any(n => n.IsToken); }

        // True when a token nests other tokens or uses calc math.
        public static bool HasNestingOrMath(string text, bool condition = false)
        {
            // No '<' means no tokens, so nothing is parsed.
            if ((text ?? "").IndexOf('<') < 0) return false;
            foreach (var t in AllTokens(Parse(text, condition)))
            {
                // A token ExprNode marks as Dynamic counts as nesting.
                if (t.Dynamic) return true;
                var k = Inner(t);
                // us > 0 needs a name before the '_'. '<calcf_1+2>' gives 'calcf', which is in
                // Math, so the result is true.
                int us = k.IndexOf('_');
                if (us > 0 && Math.Contains(k.Substring(0, us))) return true;
            }
            return false;
        }

        /// <summary>
        /// Strips the '&lt;' and, for a closed token, the '&gt;': '&lt;abc&gt;' and the unclosed
        /// '&lt;abc' both give 'abc'. A raw shorter than two characters, such as a lone unclosed
        /// '&lt;' at the end of the text, gives an empty string.
        /// </summary>
        public static string Inner(ExprNode t)
        {
            if (t.Raw.Length < 2) return "";
            return t.Raw.Substring(1, t.Raw.Length - (t.Closed ? 2 : 1));
        }

        // Splits an inner into its name, the value after '_' and the default
        // after '='.
        public static void Split(string inner, out string name, out string value, out string def)
        {
            // The default is cut at the first '=' unless what follows is empty or only '='; in
            // that case the '=' stays in the name. 'par_2=none' gives name 'par', value '2' and
            // default 'none', while 'day=' and 'x==' keep their '=' and get no default. The value
            // is cut at the first '_' only, so 'add_1_2' gives 'add' and '1_2'. A whole inner
            // found in Plain keeps a null value.
            def = null;
            int eq = inner.IndexOf('=');
            if (eq >= 0)
            {
                string d = inner.Substring(eq + 1).Trim();
                if (!d.All(ch => ch == '=')) { def = d; inner = inner.Substring(0, eq); }
            }
            name = inner;
            value = null;
            if (Plain.Contains(inner)) return;
            int us = inner.IndexOf('_');
            if (us >= 0) { name = inner.Substring(0, us); value = inner.Substring(us + 1).Trim(); }
        }


        /// <summary>
        /// A Dynamic token is named by the text before its first '_' when that '_' comes before the
        /// first '&lt;'. 'calcf_&lt;x&gt;+1' is named 'calcf' and is Known. '&lt;x&gt;_1' has its
        /// '_' after the '&lt;', so it is Kind.Dynamic, and so is an inner where bracket is -1.
        /// Other tokens go through ClassifyText.
        /// </summary>
        public static Kind Classify(ExprNode t, ICollection<string> groups, out string name)
        {
            string i = Inner(t);
            name = i;
            if (t.Dynamic)
            {
                int bracket = i.IndexOf('<');
                int us = i.IndexOf('_');
                if (us > 0 && us < bracket)
                {
                    name = i.Substring(0, us);
                    return WithValue.Contains(name) ? Kind.Known : Kind.Unknown;
                }
                return Kind.Dynamic;
            }
            return ClassifyText(i, groups, out name);
        }

        // Same grouping for an inner that is already written out, the name only.
        public static Kind ClassifyText(string inner, ICollection<string> groups, out string name)
        {
            // 'none' is Known before Split runs, and One treats it apart. The order of the tests
            // decides overlaps: 'i' is in both Plain and RichText, so <i> is Known, while <sub> is
            // rich text and <sub_1_2> is Known. A name with an empty value, such as 'round_', is
            // not Known and falls through to the later tests.
            if (inner == "none") { name = inner; return Kind.Known; }
            Split(inner, out name, out var val, out _);
            // With no value the name must be in Plain; with a value, the value must not be empty
            // and the name must be in WithValue.
            if (val == null ? Plain.Contains(name) : (val.Length > 0 && WithValue.Contains(name))) return Kind.Known;
            if (inner.StartsWith("/") || inner.StartsWith("#")
                || RichText.Contains(inner.Split('=', ' ')[0].Trim())) return Kind.RichText;
            // Group names are first matched exactly in lower case, then compared
            // case-insensitively against every group.
            if (groups != null && groups.Contains(inner.ToLowerInvariant())) return Kind.Group;
            if (groups != null && groups.Any(g => string.Equals(g, inner, StringComparison.OrdinalIgnoreCase))) return Kind.Group;
            return Kind.Unknown;
        }

        // Decimal math for the calc functions: numbers, + - * / ^ and brackets;
        // text it can't read throws.
        private sealed class DCalc
        {
            /// <summary>
            /// Recursive descent over e, with i as the read position shared by all rules. Expr
            /// handles + and -, and Term handles * and /, both left to right. Unary takes any
            /// number of signs before a Power, and Power binds a primary to a Unary on its right,
            /// so '2^3^2' is 2^9 = 512 and '-2^2' is -4. Division by 0 does not throw here, because
            /// doubles give infinity or NaN.
            /// </summary>
            private readonly string e;
            private int i;
            public DCalc(string s) { e = s; }

            public double Parse()
            {
                double r = Expr();
                Ws();
                // Anything left after the expression, such as the '3' of '2 3' or the 'e' of '2e',
                // makes the whole text unreadable.
                if (i != e.Length) throw new FormatException();
                return r;
            }

            private void Ws() { while (i < e.Length && char.IsWhiteSpace(e[i])) i++; }
            private bool Eat(char c) { if (i < e.Length && e[i] == c) { i++; return true; } return false; }

            private double Expr() { double a = Term(); while (true) { Ws(); if (Eat('+')) a += Term(); else if (Eat('-')) a -= Term(); else return a; } }
            /// <summary>
            /// The loop folds to the left, so '8/2/2' is (8/2)/2 = 2.
            /// </summary>
            private double Term() { double a = Unary(); while (true) { Ws(); if (Eat('*')) a *= Unary(); else if (Eat('/')) a /= Unary(); else return a; } }
            private double Unary() { Ws(); if (Eat('+')) return Unary(); if (Eat('-')) return -Unary(); return Power(); }
            private double Power() { double a = Prim(); Ws(); if (Eat('^')) a = System.Math.Pow(a, Unary()); return a; }

            private double Prim()
            {
                Ws();
                // A '(' without its ')' throws.
                if (Eat('(')) { double v = Expr(); Ws(); if (!Eat(')')) throw new FormatException(); return v; }
                // any records whether a digit was read, so '.5' and '5.' count as numbers and a
                // lone '.' does not.
                int start = i; bool any = false;
                while (i < e.Length && char.IsDigit(e[i])) { any = true; i++; }
                if (i < e.Length && e[i] == '.') { i++; while (i < e.Length && char.IsDigit(e[i])) { any = true; i++; } }
                // An exponent only when digits follow (else it would be a unit
                // like '2e' with 'e' left over).
                if (i < e.Length && (e[i] == 'e' || e[i] == 'E'))
                {
                    // '2e3' reads as 2000. For '2e' or '1e+' no digit follows, so i goes back to
                    // mark and the 'e' is left for Parse to reject.
                    int mark = i; i++;
                    if (i < e.Length && (e[i] == '+' || e[i] == '-')) i++;
                    int digits = i;
                    while (i < e.Length && char.IsDigit(e[i])) i++;
                    if (digits == i) i = mark;
                }
                if (!any) throw new FormatException();
                // Uses the invariant number format, so '.' is the decimal point whatever the
                // machine's culture.
                return double.Parse(e.Substring(start, i - start), NumberFormatInfo.InvariantInfo);
            }
        }

        // The calci/calcint/calclong side of the same math: whole numbers only,
        // so every / drops the decimals. A power that overflows throws.
        private sealed class LCalc
        {
            /// <summary>
            /// Same grammar as DCalc on long values, but only digit runs are numbers, so '1.5'
            /// stops at '.' and Parse rejects it. '/' is long division truncating toward zero:
            /// '7/2' is 3 and '-7/2' is -3. Dividing by 0 throws, which TryCalcLong turns into
            /// false.
            /// </summary>
            private readonly string e;
            private int i;
            public LCalc(string s) { e = s; }

            public long Parse()
            {
                long r = Expr();
                Ws();
                if (i != e.Length) throw new FormatException();
                return r;
            }

            private void Ws() { while (i < e.Length && char.IsWhiteSpace(e[i])) i++; }
            private bool Eat(char c) { if (i < e.Length && e[i] == c) { i++; return true; } return false; }

            private long Expr() { long a = Term(); while (true) { Ws(); if (Eat('+')) a += Term(); else if (Eat('-')) a -= Term(); else return a; } }
            private long Term() { long a = Unary(); while (true) { Ws(); if (Eat('*')) a *= Unary(); else if (Eat('/')) a /= Unary(); else return a; } }
            private long Unary() { Ws(); if (Eat('+')) return Unary(); if (Eat('-')) return -Unary(); return Power(); }

            private long Power()
            {
                long a = Prim();
                Ws();
                if (Eat('^'))
                {
                    // A negative exponent throws, since a whole number can't hold the result.
                    long ex = Unary();
                    if (ex < 0) throw new FormatException();
                    long r = 1;
                    // Power by squaring. For 3^5 the bits of 5 (101) give r = 3, then a = 9 and a
                    // = 81, then r = 3*81 = 243. a is only squared while bits remain, so 2^62 does
                    // not overflow on a square it would never use; checked makes a real overflow
                    // throw.
                    while (ex > 0) { if ((ex & 1) == 1) r = checked(r * a); ex >>= 1; if (ex > 0) a = checked(a * a); }
                    a = r;
                }
                return a;
            }

            private long Prim()
            {
                Ws();
                if (Eat('(')) { long v = Expr(); Ws(); if (!Eat(')')) throw new FormatException(); return v; }
                int start = i;
                while (i < e.Length && char.IsDigit(e[i])) i++;
                // No digit at this place, as with a letter or an empty text, throws.
                if (start == i) throw new FormatException();
                // A digit run too long for a long also throws, and is caught the same way.
                return long.Parse(e.Substring(start, i - start), NumberFormatInfo.InvariantInfo);
            }
        }

        /// <summary>
        /// '**' is read as '^' first, so '2**3' is 8. Any exception gives false with result 0. A
        /// null reads as an empty text, which holds no number and so fails.
        /// </summary>
        public static bool TryCalc(string expr, out double result)
        {
            result = 0;
            try { result = new DCalc((expr ?? "").Replace("**", "^")).Parse(); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Same as TryCalc but in whole numbers, so '7/2' gives 3.
        /// </summary>
        public static bool TryCalcLong(string expr, out long result)
        {
            result = 0;
            try { result = new LCalc((expr ?? "").Replace("**", "^")).Parse(); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Returns the calc result as invariant text, or null when it can't be read. calci '10/4'
        /// gives '2' and calcf '10/4' gives '2.5'. calci and calcint cast the long to int, and the
        /// decimal result is rounded to float before it is written.
        /// </summary>
        public static string CalcText(string fn, string expr)
        {
            if (WholeMath(fn))
            {
                if (!TryCalcLong(expr, out long r)) return null;
                return fn == "calclong" ? r.ToString(CultureInfo.InvariantCulture) : ((int)r).ToString(CultureInfo.InvariantCulture);
            }
            return TryCalc(expr, out double d) ? ((float)d).ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// One problem found by Issues. Token stays null for problems of the whole condition.
        /// Unknown is set only for names that are neither EWP functions nor groups, and Name holds
        /// the name the check used.
        /// </summary>
        public sealed class Issue
        {
            public ExprNode Token;
            public string What;
            public string Fix;
            public string Name;
            public bool Unknown;
        }

        /// <summary>
        /// Example context for Explain. Explain replaces Args when it pads the parameter, and sets
        /// InCondition while it explains the values of a condition, restoring it afterwards. Prefab
        /// feeds &lt;prefab&gt; and &lt;safeprefab&gt;, with a fixed example name when it is empty.
        /// Type and Param go to ParamHelp, both to label parts and to limit how many parts are
        /// added.
        /// </summary>
        public sealed class Ctx
        {
            public ICollection<string> Groups;
            public bool InCondition;
            public string[] Args = new string[0];
            public string Type = "";
            public string Param = "";
            public string Prefab = "";
            public bool PadExample = true;
        }

        /// <summary>
        /// Condition-level problems come first, even when the text has no '&lt;'. Unclosed tokens
        /// follow, then each closed token in working order.
        /// </summary>
        public static List<Issue> Issues(string text, ICollection<string> groups, bool condition = false)
        {
            var res = new List<Issue>();
            if (string.IsNullOrEmpty(text)) return res;
            if (condition) ConditionIssues(text, res);
            if (text.IndexOf('<') < 0) return res;
            var nodes = Parse(text, condition);
            // Only the top level is checked for a '<' without a '>'. An inner token that runs out
            // of text also leaves every token around it unclosed, so the outermost one reports it.
            foreach (var t in nodes.Where(n => n.IsToken && !n.Closed))
                res.Add(new Issue { Token = t, What = Loc.F("expr.unclosed", "'{0}' opens a '<' that is never closed, so EWP keeps the rest as plain text.", Short(t.Raw)), Fix = Loc.T("expr.fix_add_gt", "Add the missing '>'.") });

            foreach (var t in AllTokens(nodes))
            {
                // AllTokens already skips the children of unclosed tokens; this skips the unclosed
                // tokens themselves, which were reported above.
                if (!t.Closed) continue;
                var kind = Classify(t, groups, out string name);
                if (kind == Kind.Unknown)
                {
                    // The nearest known name from Plain and WithValue, as EwpYaml.Closest picks
                    // it; it is used only for the hint.
                    string near = EwpYaml.Closest(name, Plain.Concat(WithValue));
                    // The default is cut off so that 'round_=5' still counts as an empty value
                    // after the '_'.
                    string term = Inner(t).Split('=')[0];
                    int us = term.IndexOf('_');
                    bool underscore = us > 0 && term.Substring(us + 1).Trim().Length == 0
                        && WithValue.Contains(term.Substring(0, us));
                    // The message is chosen in this order: an empty value after a known function,
                    // then an unknown name inside another token (Depth > 0), then an unknown name
                    // at the top level. The hint names the nearest name only when it differs from
                    // what was written.
                    res.Add(new Issue { Token = t, Unknown = true, Name = name,
                        What = underscore
                            ? Loc.F("expr.empty_after_underscore", "'{0}' has nothing after the '_', so EWP keeps it as plain text.", Short(t.Raw))
                            : t.Depth > 0
                                ? Loc.F("expr.unknown_fn_inner", "'{0}' is not a function EWP knows (or a value group), so it stays as plain text and the token around it can't work either.", Short(t.Raw))
                                : Loc.F("expr.unknown_fn", "'{0}' is not a function EWP knows (or a value group), so it stays as plain text.", Short(t.Raw)),
                        Fix = underscore ? Loc.T("expr.fix_write_value", "Write the value after the '_'.") : (near != null && near != name ? Loc.F("expr.fix_did_you_mean", "Did you mean '{0}'? (Fine if another mod adds it.)", near) : Loc.T("expr.fix_check_spelling", "Check the spelling. (Fine if another mod adds it.)")) });
                    continue;
                }
                // Groups, rich text and Dynamic tokens that Classify could not name get no further
                // check.
                if (kind != Kind.Known) continue;
                KnownIssues(t, name, res);

                // The calc check works on the value after the first '_'.
                string inner = Inner(t);
                int cut = inner.IndexOf('_');
                string fn = cut > 0 ? inner.Substring(0, cut) : inner;
                if (!Math.Contains(fn) || cut < 0) continue;
                string v = inner.Substring(cut + 1);
                int eqi = v.IndexOf('=');
                // A '=' whose left side holds only closed tokens starts a default, so
                // 'calcf_<x>+1=0' checks '<x>+1'. In 'calcf_<x=5>*2' the left side '<x' is
                // unclosed, so that '=' belongs to a token and the whole value is kept.
                if (eqi >= 0 && Parse(v.Substring(0, eqi)).All(x => !x.IsToken || x.Closed)) v = v.Substring(0, eqi);   // a default, not an operand
                // Each top-level token becomes '1', so '<x=5>*2' becomes '1*2', which reads.
                string flat = Flatten(v, "1");   // wildcards are not in math
                // calci, calcint and calclong are checked in whole numbers, so a '.' in them fails
                // here.
                if (WholeMath(fn) ? !TryCalcLong(flat, out _) : !TryCalc(flat, out _))
                    res.Add(new Issue { Token = t, Name = fn, What = Loc.F("expr.math_unreadable", "the math in '{0}' can't be read, so it gives its default (or stays empty).", Short(t.Raw)), Fix = WholeMath(fn) ? Loc.T("expr.fix_math_whole", "Use whole numbers, tokens, + - * / ^ and ( ). calci/calcint/calclong can't read decimals: use calcf.") : Loc.T("expr.fix_math", "Use numbers, tokens, + - * / ^ and ( ). Words or ',' don't work inside calc.") });
            }
            return res;
        }

        // Things known tokens can still get wrong in this server's EWP version.
        private static void KnownIssues(ExprNode t, string name, List<Issue> res)
        {
            // A Dynamic token keeps the name Classify found and counts as having a value; other
            // tokens are split here.
            string inner = Inner(t);
            string dname = name; string arg = null; bool valued = true;
            if (!t.Dynamic) { Split(inner, out dname, out arg, out _); valued = arg != null; }
            if (dname == "none") return;

            // A function this server's version does not know: EWP leaves it.
            if ((valued ? FnDesc.Since.TryGetValue(dname, out string since) : FnDesc.PlainSince.TryGetValue(dname, out since)) && SrvOlder(since))
            {
                // Plain <pokecount> gets the hint that names <amount> instead.
                bool pk = dname == "pokecount" && !valued;
                res.Add(new Issue { Token = t, Name = dname, What = Loc.F("expr.needs_newer_ewp", "'{0}' needs EWP {1} or newer; this server runs EWP {2}, so there it stays as plain text.", Short(t.Raw), since, Srv), Fix = pk ? Loc.T("expr.fix_write_amount", "On this server write <amount> (the older name of <pokecount>).") : Loc.T("expr.fix_leave_out_or_update", "Leave it out, or update EWP on the server.") });
                return;
            }

            // Before EWP 1.57 <key_...> gives the world key only, not a saved value.
            if (dname == "key" && valued && SrvOlder("1.57"))
                res.Add(new Issue { Token = t, Name = dname, What = Loc.F("expr.key_world_value", "On this server's EWP {0}, '{1}' gives the WORLD key value (\"0\" when missing), not a saved value (that changed in EWP 1.57).", Srv, Short(t.Raw)), Fix = Loc.T("expr.fix_use_load", "Use <load_...> for a saved value, or keep it if you meant the world key.") });

            // iter and iter2 get only the nested template check. IterNested matches '<par_i>' in
            // 'iter_add_1_3_<par_i>' but nothing in 'iter_add_1_3_par_i'.
            if (dname == "iter" || dname == "iter2")
            {
                if (IterNested.IsMatch(Inner(t))) res.Add(IterIssue(t, dname));
                return;
            }
            // The checks below read the value as written, which a Dynamic token only has once the
            // game fills it in.
            if (t.Dynamic || arg == null) return;

            if (dname == "par")
            {
                // 'par_-1' is flagged; 'par_x' does not parse as a number and is left alone.
                if (int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pn) && pn < 0)
                    res.Add(new Issue { Token = t, Name = dname, What = Loc.F("expr.par_below_zero", "'{0}' asks for a part number below 0: EWP throws an error there, so this value fails.", Short(t.Raw)), Fix = Loc.T("expr.fix_par_zero_or_more", "Use 0 or more (0 = the first part).") });
            }
            else if (dname == "mid")
            {
                // Flags only what One turns into an error: a text that is not empty, a start below
                // 0 and a count above 0. With an empty text or a count of 0, One gives an empty
                // result before it looks at the start.
                var mp = arg.Split('_');
                if (mp.Length >= 3 && mp[0].Length > 0 && int.TryParse(mp[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int st) && st < 0
                    && int.TryParse(mp[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cn) && cn > 0)
                    res.Add(new Issue { Token = t, Name = dname, What = Loc.F("expr.mid_below_zero", "'{0}' starts below 0: EWP throws an error there, so this value fails.", Short(t.Raw)), Fix = Loc.T("expr.fix_first_char_start_zero", "The first character is start 0.") });
            }
            else if ((dname == "time" || dname == "realtime") && (dname == "realtime" ? arg.Split('_')[0] : arg).Length == 1 && SrvOlder("1.65"))
                // A one-letter date format works from 1.65 only. On an older server the same token gives either an error or something else.
                res.Add(new Issue { Token = t, Name = dname, What = Loc.F("expr.time_one_letter", "'{0}' uses a one-letter format; that only works from EWP 1.65, and this server runs EWP {1} (there it fails or gives something else).", Short(t.Raw), Srv), Fix = Loc.T("expr.fix_longer_format", "Use a longer format, e.g. 'HH:mm' or 'dd'.") });
        }

        /// <summary>
        /// Shared message for an iter template written inside &lt; &gt;; the hint's example names
        /// the function that was used.
        /// </summary>
        private static Issue IterIssue(ExprNode t, string fn)
        {
            return new Issue { Token = t, Name = fn, What = Loc.F("expr.iter_template_in_brackets", "The template in '{0}' is inside < >: EWP works out that inner token FIRST, before i/j are filled in, so it gives its default or nothing.", Short(t.Raw)), Fix = Loc.F("expr.fix_iter_template", "Write the template without < >, e.g. <{0}_add_1_3_par_i>.", fn) };
        }


        /// <summary>
        /// The key path decides condition mode, and each issue becomes a warning prefixed with the
        /// path. where must not be null, since its Length is read.
        /// </summary>
        public static List<Note> Check(string where, string text, ICollection<string> groups)
            => Issues(text, groups, IsConditionKey(where))
                .Select(i => new Note(Sev.Warn, (where.Length > 0 ? where + ": " : "") + i.What, i.Fix)).ToList();

        /// <summary>
        /// Keeps at most 60 characters; a longer text keeps its first 57 and adds '...'.
        /// </summary>
        private static string Short(string s) { return s.Length <= 60 ? s : s.Substring(0, 57) + "..."; }

        // Every token replaced by fill, for checks that can't know the values
        // only the game has.
        public static string Flatten(string text, string fill)
        {
            // Uses the plain parse and replaces each top-level token, unclosed ones included, by
            // fill. '<par0>+2' with fill '1' gives '1+2'.
            var sb = new StringBuilder();
            foreach (var n in Parse(text))
                sb.Append(n.IsToken ? fill : n.Raw);
            return sb.ToString();
        }


        // The EWP version the server runs.
        private static string Srv { get { return Net.Rpc.ServerEwpVersion; } }
        /// <summary>
        /// Compares, through Legacy.Older, against the version the server reports. Every
        /// version-gated message and check goes through here.
        /// </summary>
        private static bool SrvOlder(string than) { return Legacy.Older(Srv, than); }

        /// <summary>
        /// Returns the text with every token it can work out replaced by its example value, and
        /// appends one line per step to steps. When PadExample is set, it may first replace
        /// ctx.Args with a longer example. In a condition, each value span is explained alone and
        /// the operators between spans are copied; otherwise each outermost &lt;...&gt; goes whole
        /// to Resolve.
        /// </summary>
        public static string Explain(string text, Ctx ctx, List<string> steps, bool condition = false)
        {
            text = text ?? "";
            if (ctx.PadExample)
            {
                int need = -1;
                // WordUse takes the single digit after '<par', '<par_' or '<rest_'. need is the
                // highest such digit, or -1 when there is none, so '<par2> <rest_1>' gives need 2.
                foreach (Match w in WordUse.Matches(text)) need = System.Math.Max(need, w.Groups[1].Value[0] - '0');
                bool rest = text.Contains("<rest_");
                // Asks for enough parts that the highest index exists, plus one more when rest_ is
                // used so that it shows more than one word. The example above gives 2 + 2 = 4.
                int filled = need < 0 ? 0 : need + (rest ? 2 : 1);
                // ParamHelp's limit for the rule type, using create when no type is set.
                // int.MaxValue means no limit; otherwise at most that index plus one parts are
                // added.
                int allowed = ParamHelp.MaxIndex(string.IsNullOrEmpty(ctx.Type) ? "create" : ctx.Type, ctx.Param);
                if (allowed != int.MaxValue)
                    filled = System.Math.Min(filled, allowed + 1);
                // Only pads: a longer parameter from the caller is kept. With no parameter given,
                // the first part is 'word0' and the sample words follow in turn, so 4 parts give
                // 'word0 Foo Bar Baz' and an existing ['a'] padded to 3 gives 'a Foo Bar'.
                if (ctx.Args.Length < filled)
                {
                    var args = ctx.Args.ToList();
                    int u = 0;
                    if (args.Count == 0) args.Add("word0");
                    while (args.Count < filled) args.Add(SampleWords[u++ % SampleWords.Length]);
                    ctx.Args = args.ToArray();
                    steps.Add(Loc.F("expr.example_parameter", "Example parameter: '{0}' (example words added so every part shows; use 'Change the example values' for your own).", string.Join(" ", ctx.Args)));
                }
            }

            if (condition)
            {
                var sb = new StringBuilder();
                int i = 0;
                // InCondition makes value groups give all their values, and the old value is put
                // back even if explaining throws.
                bool prev = ctx.InCondition;
                ctx.InCondition = true;
                try
                {
                    // Each value is explained alone, and the text before it is copied unchanged.
                    // These calls see only a piece of the same text, so their own padding finds no
                    // more parts to add.
                    foreach (var v in ConditionValues(text)) { sb.Append(text, i, v.Key - i).Append(Explain(text.Substring(v.Key, v.Value - v.Key), ctx, steps)); i = v.Value; }
                }
                finally { ctx.InCondition = prev; }
                // The condition's operators are described after the steps of its values.
                DescribeCondition(text, steps);
                return sb.Append(text.Substring(i)).ToString();
            }

            var sb2 = new StringBuilder();
            // copied is where the text not yet written starts, and depth counts the open '<', so
            // only outermost tokens are cut out.
            int copied = 0, depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // A '<' at depth 0 flushes the plain text before it.
                if (text[i] == '<') { if (depth == 0) { sb2.Append(text, copied, i - copied); copied = i; } depth++; }
                if (text[i] == '>')
                {
                    // The '>' that closes an outermost token sends the whole span, nested tokens
                    // included, to Resolve. In 'a<b<c>>d' the '>' of '<c>' comes at depth 2 and is
                    // passed over; the last '>' sends '<b<c>>'.
                    if (depth == 1)
                    {
                        sb2.Append(Resolve(text.Substring(copied, i - copied + 1), ctx, steps));
                        copied = i + 1;
                    }
                    // A '>' with nothing open is plain text and stays in the copied run.
                    if (depth > 0) depth--;
                }
            }
            if (copied < text.Length)
            {
                // Leftover text is reported as a step only when a '<' is still open.
                if (depth > 0) steps.Add(Loc.F("expr.step_never_closed", "'{0}' has a '<' that is never closed: kept as plain text.", Short(text.Substring(copied))));
                sb2.Append(text.Substring(copied));
            }
            return sb2.ToString();
        }

        /// <summary>
        /// Works out one outermost token from the inside out: the first '&gt;' after pos and the
        /// last '&lt;' before it bound an innermost token. After a replacement, pos moves back to
        /// where that token started, so the token holding it is read again with the new text.
        /// '&lt;calci_&lt;par0&gt;+1&gt;' with par0 '2' becomes '&lt;calci_2+1&gt;', then '3'.
        /// guard stops the loop after 500 rounds.
        /// </summary>
        private static string Resolve(string str, Ctx ctx, List<string> steps)
        {
            int guard = 0, pos = 0;
            while (pos < str.Length && guard++ < 500)
            {
                int close = str.IndexOf('>', pos);
                if (close < 0) break;
                pos = close;
                int open = str.LastIndexOf('<', close);
                if (open >= 0)
                {
                    string raw = str.Substring(open, close - open + 1);
                    // Cleared here so that only the M calls made by this One count.
                    s_more = false;
                    string result = One(raw, ctx, out string note);
                    // For the description, the name is cut before any default and split at the
                    // first '_'.
                    string inner = raw.Substring(1, raw.Length - 2).Split('=')[0];
                    int us = inner.IndexOf('_');
                    string fn = us > 0 ? inner.Substring(0, us) : inner;
                    string sub = us > 0 ? inner.Substring(us + 1) : null;
                    string desc = FnDesc.Line(fn, us > 0);
                    // The note is shown when One marked its result with M, or when the note's
                    // wording says the value is uncertain.
                    bool more = s_more || note.Contains("example") || note.Contains("only known")
                                || note.Contains("default") || note.Contains("can't") || note.Contains("not");
                    if (result != null && result != raw)
                    {
                        // The note is added when the result is only an example or uncertain.
                        steps.Add(desc != null
                            ? raw + ": " + desc + (sub != null ? " " + Loc.F("expr.step_here_x", "Here X = '{0}'.", sub) : "") + " " + Loc.F("expr.step_result", "Result: '{0}'.", result) + (more ? " (" + note + ")" : "")
                            : raw + "  ->  '" + result + "'   (" + note + ")");
                        // The result replaces the token in place.
                        str = str.Remove(open, raw.Length).Insert(open, result);
                        // With the +1 below, the next search starts at open, inside the token that
                        // held this one.
                        pos = open - 1;
                    }
                    else if (note.StartsWith(ErrorMark)) steps.Add(raw + ": " + (desc != null ? desc + " " : "") + Loc.F("expr.step_error", "EWP hits an error here: {0}", note.Substring(ErrorMark.Length)));
                    else if (desc != null && sub != null && sub.Trim() == "")
                        steps.Add(raw + ": " + desc + " " + (sub == "" ? Loc.F("expr.step_x_empty_above", "Here X is empty (the step above gave nothing), so EWP leaves {0} as written.", raw) : Loc.F("expr.step_x_only_spaces", "Here X is empty (only spaces), so EWP leaves {0} as written.", raw)));
                    else steps.Add(Loc.F("expr.step_stays", "{0}  stays as written   ({1})", raw, note.Length > 0 ? note : Loc.T("expr.not_a_function", "not a function EWP knows")));
                }
                // Moves past this '>' when the token stayed, or to open after a replacement.
                pos = pos + 1;
            }
            return str;
        }

        // A part of the example parameter, or null when it is missing or empty.
        private static string Arg(Ctx c, int i)
        {
            // An empty part counts as missing, so it also falls back to a default.
            return i >= 0 && i < c.Args.Length && c.Args[i] != "" ? c.Args[i] : null;
        }

        /// <summary>
        /// Rounds to float and writes the result in the invariant format.
        /// </summary>
        private static string Num(double d) { return ((float)d).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// F trims its input; Fl and In rely on their number styles, which already allow white
        /// space at either end.
        /// </summary>
        private static bool F(string s, out double d) { return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d); }
        private static bool Fl(string s, out float f) { return float.TryParse(s ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out f); }
        private static bool In(string s, out int i) { return int.TryParse(s ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out i); }
        // Up to 5 decimals, so e.g. 25 reads 25 rather than 24.99999.
        private static string Fmt5(float f) { return f.ToString("0.#####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Marks the current step as an example or as uncertain and passes the text through, so it
        /// can wrap a note where the note is built.
        /// </summary>
        private static string M(string s) { s_more = true; return s; }

        /// <summary>
        /// Ending used by notes for a failed token: the default when one was written, otherwise
        /// empty.
        /// </summary>
        private static string Gives(string def) { return def == null ? Loc.T("expr.gives_empty", "so empty (no default)") : Loc.F("expr.gives_default", "so its default '{0}'", def); }

        // Works out one innermost token with example values: returns its value
        // (null when EWP leaves it as written), what tells what happened.
        private static string One(string raw, Ctx c, out string what)
        {
            // raw is an innermost token from Resolve, so it has its '<' and '>' and no bracket
            // between them.
            string inner = raw.Substring(1, raw.Length - 2);
            what = "";
            // The checks below run in order and each returns: rich text, none, groups, an empty
            // value after a known function, an empty default, any other name that is not Known
            // (null), then Known tokens by name.
            Kind kind = ClassifyText(inner, c.Groups, out _);
            if (kind == Kind.RichText) { what = Loc.T("expr.what_chat_formatting", "chat formatting, not an EWP function"); return null; }
            if (inner == "none") { what = Loc.T("expr.what_none", "<none> = no value: EWP checks for it as written"); return null; }
            // A group gives a bracketed placeholder, not a real value, both inside and outside a
            // condition.
            if (kind == Kind.Group)
            {
                // A condition gives them ALL, joined with ',' (the contains/in list).
                if (c.InCondition) { what = Loc.F("expr.what_group_condition", "value group '{0}': in a condition EWP puts ALL its values here, joined with ','", inner); return Loc.F("expr.result_group_all", "[all {0} values]", inner); }
                what = Loc.F("expr.what_group", "value group '{0}': one of its values at random", inner);
                return Loc.F("expr.result_group_member", "[{0} member]", inner);
            }
            string term = inner.Split('=')[0];
            int name = term.IndexOf('_');
            // Catches 'round_' or 'round_  =5', a known function with nothing after the '_'.
            if (name > 0 && term.Substring(name + 1).Trim().Length == 0 && WithValue.Contains(term.Substring(0, name)))
            {
                what = Loc.F("expr.what_empty_input", "'{0}' is a real EWP function, but its input is empty here, and EWP leaves a function with an empty input as written", term.Substring(0, name));
                return null;
            }
            // For '<day=>', Split keeps 'day=' as the name, so it is not Known; with the trailing
            // '=' cut, 'day' is in Plain, and that is the case this message explains.
            string cut = inner.TrimEnd(' ', '=');
            if (kind != Kind.Known && cut.Length < inner.Length && inner.IndexOf('=') >= 0
                && inner.Substring(inner.IndexOf('=')).Trim().All(ch => ch == '=') && Plain.Contains(cut))
            {
                what = Loc.F("expr.what_empty_default", "an empty default keeps the '=' in the name, so EWP looks for '{0}=', which does not exist, and leaves it as written. Write <{0}> or <{0}=something>", cut);
                return null;
            }

            if (kind != Kind.Known) return null;
            // From here on the token is Known, so n is a function name and v is null only for
            // plain tokens.
            Split(inner, out var n, out var v, out var def);
            string dn = def == null ? "" : ", " + Loc.F("expr.dn_default", "default '{0}'", def);
            string gives = Gives(def);
            // Gives the value, else the default, else empty.
            string OrDef(string x) { return x ?? def ?? ""; }

            // Plain tokens without a value.
            if (v == null)
            {
                // Joins the example parts with single spaces.
                if (n == "par") { what = Loc.T("expr.what_par_whole", "<par> = the whole parameter, all parts joined with spaces"); return string.Join(" ", c.Args); }
                // For par0..par9, the digit after 'par' is the part index, and the label is the
                // second entry ParamHelp.Slot gives for it.
                if (n.Length == 4 && n.StartsWith("par") && char.IsDigit(n[3]))
                {
                    // par0..par9.
                    int at = n[3] - '0';
                    what = Loc.F("expr.what_par_n", "par{0} = {1}", at, ParamHelp.Slot(c.Type, c.Param, at)[1])
                        + (Arg(c, at) != null ? "" : ", " + (def == null ? Loc.T("expr.empty_here", "empty here") : M(Loc.T("expr.empty_here_default", "empty here, so its default"))));
                    // Gives the part, or its default, or empty when both are missing.
                    return OrDef(Arg(c, at));
                }
                // Values only the game has are replaced by fixed examples and marked with M.
                // prefab and safeprefab use Ctx.Prefab, and realtime reads the real clock; none of
                // these three is marked.
                switch (n)
                {
                    // Uses Ctx.Prefab when it is set, otherwise a fixed example name.
                    case "prefab": what = Loc.T("expr.what_prefab", "the object's prefab name"); return c.Prefab.Length > 0 ? c.Prefab : "Boar";
                    // The same name with each '_' replaced by '-'.
                    case "safeprefab": what = Loc.T("expr.what_safeprefab", "the prefab name with _ turned into -"); return (c.Prefab.Length > 0 ? c.Prefab : "Boar").Replace('_', '-');
                    case "pname": what = M(Loc.T("expr.what_pname", "the player's name (example)")); return "Fire";
                    case "pid": what = M(Loc.T("expr.what_pid", "the player's Steam id (example)")); return "76561198000000000";
                    case "x": what = M(Loc.T("expr.what_x", "the object's x position (example)")); return "100";
                    case "y": what = M(Loc.T("expr.what_y", "the object's height (example)")); return "30";
                    case "z": what = M(Loc.T("expr.what_z", "the object's z position (example)")); return "50";
                    case "pos": what = M(Loc.T("expr.what_pos", "the object's position x,z,y (example)")); return "100,50,30";
                    case "day": what = M(Loc.T("expr.what_day", "the world day (example)")); return "42";
                    case "zdo": what = M(Loc.T("expr.what_zdo", "the object's id (example)")); return "123:45";
                    case "biome": what = M(Loc.T("expr.what_biome", "the biome (example)")); return "Meadows";
                    case "rot": what = M(Loc.T("expr.what_rot", "the object's rotation y,x,z (example)")); return "90,0,0";
                    case "a":
                    case "deg": what = M(Loc.T("expr.what_deg", "the object's facing in degrees (example)")); return "90";
                    case "rad": what = M(Loc.T("expr.what_rad", "the object's facing in radians (example)")); return "1.5708";
                    case "i": what = M(Loc.T("expr.what_i", "the object's zone x number (example)")); return "1";
                    case "j": what = M(Loc.T("expr.what_j", "the object's zone z number (example)")); return "0";
                    case "snap": what = M(Loc.T("expr.what_snap", "the ground height from the world generator (example)")); return "28";
                    case "connected": what = M(Loc.T("expr.what_connected", "the connected object's id (example: none)")); return "0:0";
                    case "altbiome": what = M(Loc.T("expr.what_altbiome", "the alternative biome name (example)")); return "Meadows";
                    case "cid": what = M(Loc.T("expr.what_cid", "the player's ID number (example)")); return "123456789";
                    case "platform": what = M(Loc.T("expr.what_platform", "the player's platform (example)")); return "Steam";
                    case "pchar": what = M(Loc.T("expr.what_pchar", "the player's character id (example)")); return "123:46";
                    case "pvisible": what = M(Loc.T("expr.what_pvisible", "whether the player shares their map position (example)")); return "True";
                    case "objectcount": what = M(Loc.T("expr.what_objectcount", "how many objects the 'objects:' filter matched (example)")); return "3";
                    case "time": what = M(Loc.T("expr.what_time_plain", "the game time in seconds (example)")); return "75600";
                    case "ticks": what = M(Loc.T("expr.what_ticks", "the game time in ticks (example)")); return "756000000000";
                    // The current UTC clock as Unix seconds.
                    case "realtime": what = Loc.T("expr.what_realtime_plain", "the real-world time now as Unix seconds"); return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                    // Args.Length also counts a padded example parameter. The hint about
                    // <pokecount_*> is left out when the server is older than 1.64.
                    case "pokecount":
                        // Plain <pokecount> only works with a parameter of 0 or 1 parts.
                        if (c.Args.Length >= 2) { what = Loc.F("expr.what_pokecount_many_parts", "<pokecount> only works when the parameter has 0 or 1 parts; here it has {0}, so EWP leaves it as written", c.Args.Length)
                            + (SrvOlder("1.64") ? "" : " " + Loc.T("expr.what_pokecount_star_hint", "(<pokecount_*> works with any parameter)")); return null; }
                        what = M(Loc.T("expr.what_pokecount", "how many targets this rule's pokes reached so far (example)")); return "3";
                    // Any other plain name gives '1'.
                    default: what = M(Loc.F("expr.what_plain_in_game", "<{0}>: only known in game (example 1)", n)); return "1";
                }
            }

            // Tokens with a value.
            switch (n)
            {
                // par_N reads N as an int, so 'par_2' with Args [a,b,c] gives 'c'.
                case "par":
                    if (In(v, out int i))
                    {
                        // A part number below 0 gives an error step in Resolve, not a default.
                        if (i < 0) { what = ErrorMark + " " + Loc.F("expr.err_par_below_zero", "a part number below 0 ({0}) makes EWP throw an error, so this whole value fails. Use 0 or more.", i); return null; }
                        what = Loc.F("expr.what_par_us", "par_{0} = par{0} = {1}", i, ParamHelp.Slot(c.Type, c.Param, i)[1]) + (Arg(c, i) != null ? "" : ", " + Loc.T("expr.empty_here", "empty here"));
                        return OrDef(Arg(c, i));
                    }
                    // par_i and par_j get the iter hint, because a token holding them is worked
                    // out before iter fills them in.
                    what = M(string.Concat(v == "i" || v == "j" ? Loc.F("expr.what_par_needs_number_iter", "par_ needs a number; inside iter write the template without < > (iter_add_1_3_par_{0}), or EWP works out this token before {0} is filled in", v) : Loc.T("expr.what_par_needs_number", "par_ needs a number"), ", ", gives));
                    return OrDef(null);
                case "rest":
                    // A value that is not a number gives the default.
                    if (!In(v, out int r)) { what = Loc.T("expr.what_rest_needs_number", "rest_ needs a number"); return OrDef(null); }
                    what = Loc.F("expr.what_rest", "rest_{0} = every part from par{0} on, joined with spaces", r);
                    // Joins the parts from r on, so Args [a,b,c] with rest_1 gives 'b c'. An index
                    // below 0 or past the end gives the default.
                    return r < 0 || r >= c.Args.Length ? OrDef(null) : string.Join(" ", c.Args.Skip(r));
                case "calci": case "calcf": case "calcint": case "calclong": case "calcfloat":
                    // Whole numbers for calci/calcint/calclong, decimals for calcf/calcfloat.
                    string mres = CalcText(n, v);
                    // calci_10/4 gives '2'; calcf_10/4 gives '2.5'.
                    if (mres != null) { what = Loc.F("expr.what_math", "math {0}", v) + (WholeMath(n) ? " " + Loc.T("expr.what_math_whole", "in whole numbers (each / drops the decimals)") : ""); return mres; }
                    // The message key ends in 'empty' or 'default' to match the fallback text.
                    what = M(Loc.F("expr.what_math_unreadable_" + (def == null ? "empty" : "default"), def == null ? "math '{0}' can't be read, so empty" : "math '{0}' can't be read, so its default", v)); return OrDef(null);
                case "add": case "sub": case "mul": case "div": case "mod": case "min": case "max":
                    // A ',' in the value makes add, sub, mul and div work on vectors; min, max and
                    // mod still read each part as a plain number.
                    if ((n == "add" || n == "sub" || n == "mul" || n == "div") && v.IndexOf(',') >= 0) return VecMath(n, v, def, out what);
                    // Each part is read as a float; the parts that are not numbers are kept in bad.
                    var bad = new List<string>();
                    // Reads one part as a float. A part that fails is kept in bad and replaced by
                    // the neutral dflt: float.MaxValue so min ignores it, float.MinValue so max
                    // ignores it, 0 for add and sub, and 1 for mul.
                    float Re(string x, float dflt) { if (Fl(x, out var fv)) return fv; bad.Add(x); return dflt; }
                    // 'add_1_x_2' gives the parts 1, x and 2; the sum is 3 and 'x' is reported.
                    string[] parts = v.Split('_');
                    float rv;
                    if (n == "min") rv = parts.Min(x => Re(x, float.MaxValue));
                    else if (n == "max") rv = parts.Max(x => Re(x, float.MinValue));
                    else if (n == "add") { rv = 0; foreach (var x in parts) rv += Re(x, 0); }
                    else if (n == "mul") { rv = 1; foreach (var x in parts) rv *= Re(x, 1); }
                    else
                    {
                        // sub, div and mod start from the first part and apply each later part in
                        // turn. 'div_12_3_2' gives 2, 'sub_10_4' gives 6 and 'mod_7_3' gives 1.
                        rv = Re(parts[0], 0);
                        for (int k = 1; k < parts.Length; k++)
                        {
                            if (n == "sub") rv -= Re(parts[k], 0);
                            else
                            {
                                // A divisor that is not a number counts as 1, so only a real 0
                                // takes the branch below.
                                float d2 = Re(parts[k], 1);
                                // Dividing or taking the remainder by 0 gives the default.
                                if (d2 == 0) { what = M(Loc.F("expr.what_div_zero", "{0} of {1}: dividing by 0 gives the default, {2}", n, string.Join(", ", parts), gives)); return OrDef(null); }
                                rv = n == "div" ? rv / d2 : rv % d2;
                            }
                        }
                    }
                    string op = n == "add" ? Loc.T("expr.op_adds", "adds") : n == "sub" ? Loc.T("expr.op_subtracts", "subtracts") : n == "mul" ? Loc.T("expr.op_multiplies", "multiplies") : n == "div" ? Loc.T("expr.op_divides", "divides") : n == "mod" ? Loc.T("expr.op_remainder_of", "remainder of") : n == "min" ? Loc.T("expr.op_smallest_of", "smallest of") : Loc.T("expr.op_largest_of", "largest of");
                    what = Loc.F("expr.what_math_parts", "{0} {1} (parts split by _)", op, string.Join(", ", parts))
                        + (bad.Count > 0 ? "; " + M(Loc.F("expr.what_part_not_number", "'{0}' is not a number, so it {1}", string.Join("', '", bad.Distinct()), n == "min" || n == "max" ? Loc.T("expr.how_skipped", "is skipped") : n == "mul" ? Loc.T("expr.how_counts_1", "counts as 1") : n == "add" || n == "sub" ? Loc.T("expr.how_counts_0", "counts as 0") : Loc.T("expr.how_counts_0_or_1", "counts as 0 (first) or 1 (divisor)"))) : "");
                    // Written from the float result in the invariant format.
                    return rv.ToString(CultureInfo.InvariantCulture);
                case "sqrt": case "round": case "ceil": case "floor": case "abs":
                    if (!F(v, out double q)) { what = M(Loc.F("expr.what_fn_not_number", "{0} of '{1}' is not a number", n, v) + dn); return OrDef(null); }
                    what = Loc.F("expr.what_fn_of", "{0} of {1}", n, v);
                    // round goes to the even neighbour at .5, so round_2.5 gives 2 and round_3.5
                    // gives 4. sqrt of a negative number gives NaN.
                    return Num(n == "abs" ? System.Math.Abs(q) : n == "round" ? System.Math.Round(q, MidpointRounding.ToEven) : n == "ceil" ? System.Math.Ceiling(q) : n == "floor" ? System.Math.Floor(q) : System.Math.Sqrt(q));
                case "pow":
                    // Splits into two at the first '_'. 'pow_2_10' gives 1024, while 'pow_2_3_4'
                    // leaves '3_4', which is not a number, so it gives the default.
                    var pw = v.Split(new[] { '_' }, 2);
                    if (pw.Length == 2 && F(pw[0], out double pb) && F(pw[1], out double pe)) { what = Loc.F("expr.what_pow", "{0} to the power {1}", pw[0], pw[1]); return Num(System.Math.Pow(pb, pe)); }
                    // Only a written default marks this step as uncertain.
                    what = Loc.T("expr.what_pow_needs_two", "pow needs two numbers: pow_base_power") + dn; if (def != null) s_more = true; return OrDef(null);
                case "randi": case "randomint": case "randf": case "randomfloat": case "random":
                    // random gives decimals when either end has a '.'.
                    int randDot = v.IndexOf('_');
                    // The min is the text before the first '_', and the max is the trimmed text
                    // after it.
                    string randMin = randDot >= 0 ? v.Substring(0, randDot) : v, randMax = randDot >= 0 ? v.Substring(randDot + 1).Trim() : "";
                    if (randMax == "") { what = M(Loc.F("expr.what_rand_needs_min_max", "{0} needs a min and a max ({0}_min_max), {1}", n, gives)); return OrDef(null); }
                    // random turns decimal when either end has a '.': 'random_1_6' is whole and
                    // 'random_1.5_3' is decimal. randi given '1.5' fails to read it.
                    bool isDecimal = n == "randf" || n == "randomfloat" || (n == "random" && (randMin.Contains(".") || randMax.Contains(".")));
                    if (isDecimal)
                    {
                        if (!Fl(randMin, out float rfLow) || !Fl(randMax, out float rfHigh)) { what = M(Loc.F("expr.what_rand_both_numbers", "'{0}' and '{1}' must both be numbers, {2}", randMin, randMax, gives)); return OrDef(null); }
                        what = Loc.F("expr.what_rand_decimal", "a random decimal from {0} to {1} (changes every time; the low end is shown)", randMin, randMax);
                        return rfLow.ToString(CultureInfo.InvariantCulture);
                    }
                    if (!In(randMin, out int rnLow) || !In(randMax, out int rnHigh))
                    {
                        what = M(Loc.F(n == "random" ? "expr.what_rand_both_whole_random" : "expr.what_rand_both_whole", n == "random" ? "'{0}' and '{1}' must both be whole numbers (or write a '.' for decimals), {2}" : "'{0}' and '{1}' must both be whole numbers, {2}", randMin, randMax, gives));
                        return OrDef(null);
                    }
                    // The max is cast to long before the -1, so int.MinValue does not wrap.
                    what = Loc.F("expr.what_rand_whole", "a random whole number from {0} to {1} (the max {2} is never picked; changes every time; the low end is shown)", rnLow, (long)rnHigh - 1, rnHigh);
                    return rnLow.ToString(CultureInfo.InvariantCulture);
                // lower, upper, trim and len work on the whole value, '_' included, so 'upper_a_b'
                // gives 'A_B'.
                case "lower": what = Loc.T("expr.what_lower", "lower case"); return v.ToLowerInvariant();
                case "upper": what = Loc.T("expr.what_upper", "upper case"); return v.ToUpperInvariant();
                case "trim": what = Loc.T("expr.what_trim", "spaces trimmed"); return v.Trim();
                // Counts every char of the value, spaces and '_' included.
                case "len": what = Loc.T("expr.what_len", "number of letters"); return v.Length.ToString(CultureInfo.InvariantCulture);
                case "left": case "right":
                    // The text comes before the first '_' and the count after it; a missing or
                    // unreadable count means 1. 'left_hello_2' gives 'he' and 'right_hello' gives
                    // 'o'. A count at or past the length gives the whole text, and a count of 0 or
                    // less gives empty.
                    int tDot = v.IndexOf('_');
                    string txt = tDot >= 0 ? v.Substring(0, tDot) : v;
                    int take = tDot >= 0 && In(v.Substring(tDot + 1).Trim(), out var tn) ? tn : 1;
                    if (txt.Length == 0) { what = M(Loc.F("expr.what_text_empty", "the text is empty, {0}", gives)); return OrDef(null); }
                    what = n == "left" ? Loc.F("expr.what_left", "the first {0} character(s) of '{1}'", take, txt) : Loc.F("expr.what_right", "the last {0} character(s) of '{1}'", take, txt);
                    if (take <= 0) return "";
                    if (take >= txt.Length) return txt;
                    return n == "left" ? txt.Substring(0, take) : txt.Substring(txt.Length - take);
                case "mid":
                    // mid_text_start_count.
                    string[] mp = v.Split('_');
                    // 'mid_hello_1_3' gives 'ell'. The text is only what comes before the first
                    // '_'.
                    if (mp.Length < 3 || !In(mp[1], out int st) || !In(mp[2], out int cnt)) { what = M(Loc.F("expr.what_mid_needs", "mid needs mid_text_start_count with whole numbers, {0}", gives)); return OrDef(null); }
                    string src = mp[0];
                    // An empty text, a start past the end or a count of 0 or less gives empty
                    // before a start below 0 is checked, which is the same order KnownIssues
                    // assumes.
                    if (src.Length == 0 || st >= src.Length || cnt <= 0) { what = M(Loc.F("expr.what_mid_nothing", "nothing to take from '{0}' (start {1}, count {2})", src, st, cnt)); return ""; }
                    if (st < 0) { what = ErrorMark + " " + Loc.F("expr.err_mid_below_zero", "a start below 0 ({0}) makes EWP throw an error, so this whole value fails. The first character is start 0.", st); return null; }
                    what = Loc.F("expr.what_mid", "{0} character(s) of '{1}' from position {2} (counting from 0)", cnt, src, st);
                    // The count is cut at the end of the text, so 'mid_abc_1_10' gives 'bc'.
                    return src.Substring(st, System.Math.Min(st + cnt, src.Length) - st);
                case "proper":
                    // Splits on single spaces, so runs of spaces are kept; 'hELLO wORLD' gives
                    // 'Hello World'.
                    string[] wds = v.Split(' ');
                    for (int k = 0; k < wds.Length; k++) if (wds[k].Length > 0) wds[k] = char.ToUpperInvariant(wds[k][0]) + wds[k].Substring(1).ToLowerInvariant();
                    what = Loc.T("expr.what_proper", "every word starts with a capital letter, the rest lowercase");
                    return string.Join(" ", wds);
                case "search":
                    // search_piece_text_start; the start counts from 0, compared with case ignored, and the default when not found.
                    string[] ss = v.Split('_');
                    // 'search_l_hello' gives 2; 'search_l_hello_3' starts at 3 and gives 3.
                    if (ss.Length < 2) { what = M(Loc.F("expr.what_search_needs", "search needs search_piece_text, {0}", gives)); return OrDef(null); }
                    int startAt = ss.Length >= 3 && In(ss[2], out int sa) ? sa : 0;
                    // A start at or past the end gives the default. This is checked before a
                    // negative start, which is an error.
                    if (startAt >= ss[1].Length) { what = M(Loc.F("expr.what_search_start_past", "the start {0} is past the end of '{1}', {2}", startAt, ss[1], gives)); return OrDef(null); }
                    if (startAt < 0) { what = ErrorMark + " " + Loc.F("expr.err_search_below_zero", "a start below 0 ({0}) makes EWP throw an error, so this whole value fails.", startAt); return null; }
                    int found = ss[1].IndexOf(ss[0], startAt, StringComparison.OrdinalIgnoreCase);
                    what = found >= 0 ? Loc.F("expr.what_search", "where '{0}' is first found in '{1}' (counting from 0, ignoring case)", ss[0], ss[1]) : M(Loc.F("expr.what_search_not_found", "where '{0}' is first found in '{1}' (counting from 0, ignoring case): not found, {2}", ss[0], ss[1], gives));
                    return found < 0 ? OrDef(null) : found.ToString(CultureInfo.InvariantCulture);
                case "findupper": case "findlower":
                    what = n == "findupper" ? Loc.T("expr.what_findupper", "only the capital letters") : Loc.T("expr.what_findlower", "only the small letters");
                    // 'findupper_HeLLo' gives 'HLL'.
                    return new string(v.Where(ch => n == "findupper" ? char.IsUpper(ch) : char.IsLower(ch)).ToArray());
                case "save":
                    int sk = v.IndexOf('_');
                    // The key comes before the first '_' and the trimmed value after it, so
                    // 'save_k_a_b' saves 'a_b'. No '_' or an empty key saves nothing and gives
                    // empty.
                    what = sk <= 0 ? M(Loc.T("expr.what_save_needs", "save needs key_value: nothing saved")) : Loc.F("expr.what_save", "saves '{0}' into the key '{1}' and gives that value", v.Substring(sk + 1).Trim(), v.Substring(0, sk));
                    return sk <= 0 ? "" : v.Substring(sk + 1).Trim();
                case "save++": what = M(Loc.F("expr.what_save_plus", "adds 1 to the saved key '{0}' and gives the new number (example 1)", v)); return "1";
                case "save--": what = M(Loc.F("expr.what_save_minus", "takes 1 from the saved key '{0}' and gives the new number (example 0)", v)); return "0";
                case "clear": what = Loc.F("expr.what_clear", "removes the saved key '{0}'", v); return "";
                case "key":
                // key and load show the written default as the example value, else '1'.
                case "load": what = M(Loc.F("expr.what_load", "the saved key '{0}' (only known in game; example {1})", v, def ?? "1") + dn); return def ?? "1";
                case "globalkey": what = M(Loc.F("expr.what_globalkey", "the world key '{0}' value (only known in game; example {1})", v, def ?? "1")); return def ?? "1";
                case "string": case "float": case "int": case "long": case "bool": case "hash":
                case "vec": case "quat": case "byte": case "zdo":
                    what = M(Loc.F("expr.what_object_data", "the object's {0} data '{1}' (only known in game; example {2})", n, v, def ?? "1") + dn); return def ?? "1";
                // config, modconfig and pdata give '1' even when a default is written.
                case "config": what = M(Loc.F("expr.what_config", "the config entry '{0}' (only known in game; empty when it is not declared, the default is not used)", v)); return "1";
                case "modconfig": what = M(Loc.F("expr.what_modconfig", "another mod's setting '{0}' (only known in game; empty when not found, the default is not used)", v)); return "1";
                case "saveconfig":
                case "savemodconfig": what = M(Loc.F("expr.what_saveconfig", "sets '{0}' and gives the new value (only known in game; empty when it fails)", v)); return "1";
                case "pdata": what = M(Loc.F("expr.what_pdata", "the player's data '{0}' (only known in game; empty when missing, the default is not used)", v)); return "1";
                case "pokecount":
                case "objectcount": what = M(Loc.F(n == "pokecount" ? "expr.what_pokecount_value" : "expr.what_objectcount_value", n == "pokecount" ? "how many poke targets are '{0}' (only known in game; example {1})" : "how many 'objects:' matches are '{0}' (only known in game; example {1})", v, def ?? "1") + dn); return def ?? "1";
                // Numbers compare as numbers; eq and ne compare other values as text, ignoring case.
                case "eq": case "ne": case "gt": case "ge": case "lt": case "le":
                    // The first value comes before the first '_' and the second, trimmed, after
                    // it; no second value gives the default.
                    int cq = v.IndexOf('_');
                    string ca = cq >= 0 ? v.Substring(0, cq) : v, cb = cq >= 0 ? v.Substring(cq + 1).Trim() : "";
                    if (cb == "") { what = M(Loc.F("expr.what_compare_needs_two", "{0} needs two values ({0}_a_b), {1}", n, gives)); return OrDef(null); }
                    bool na = Fl(ca, out float fa), nb = Fl(cb, out float fb);
                    if (n == "eq" || n == "ne")
                    {
                        // As numbers, the difference must be below float.Epsilon, which in effect
                        // needs equal floats, so 'eq_5_5.0' is true. Otherwise the values are
                        // compared as text ignoring case, so 'eq_abc_ABC' is true.
                        bool same = na && nb ? System.Math.Abs(fa - fb) < float.Epsilon : string.Equals(ca, cb, StringComparison.OrdinalIgnoreCase);
                        what = na && nb ? Loc.F("expr.what_compare_quoted_numbers", "compares '{0}' and '{1}' as numbers", ca, cb) : Loc.F("expr.what_compare_text", "compares '{0}' and '{1}' as text, ignoring case", ca, cb);
                        return (n == "eq" ? same : !same) ? "true" : "false";
                    }
                    // gt, ge, lt and le need two numbers; 'gt_3_2' gives 'true'.
                    if (!na || !nb) { what = M(Loc.F("expr.what_not_a_number_gives", "'{0}' is not a number, {1}", !na ? ca : cb, gives)); return OrDef(null); }
                    what = Loc.F("expr.what_compare_numbers", "compares {0} and {1} as numbers", ca, cb);
                    return (n == "gt" ? fa > fb : n == "ge" ? fa >= fb : n == "lt" ? fa < fb : fa <= fb) ? "true" : "false";
                case "even": case "odd":
                    if (!In(v, out int pv)) { what = M(Loc.F("expr.what_not_whole_number", "'{0}' is not a whole number, {1}", v, gives)); return OrDef(null); }
                    what = n == "even" ? Loc.F("expr.what_is_even", "is {0} even", v) : Loc.F("expr.what_is_odd", "is {0} odd", v);
                    // 'odd_-3' is true, since -3 % 2 is -1, not 0.
                    return (n == "even") == (pv % 2 == 0) ? "true" : "false";
                case "iter": case "iter2":
                    return Iter(n, v, def, out what);
                case "time":
                case "realtime":
                    // The value is a date format; realtime takes an hour offset from UTC after '_', else the server's own time zone.
                    string[] seg0 = v.Split('_');
                    // time uses the whole value as the format; realtime uses the part before '_'
                    // and reads an hour offset after it.
                    string fmt = n == "realtime" ? seg0[0] : v;
                    // Without an offset, realtime uses the machine's base UTC offset, which leaves
                    // out daylight saving. An unreadable offset gives 0.
                    float up = (float)TimeZoneInfo.Local.BaseUtcOffset.TotalHours;
                    if (fmt.Length == 1 && SrvOlder("1.65")) { what = ErrorMark + " " + Loc.F("expr.err_time_one_letter", "a one-letter format like '{0}' only works from EWP 1.65; this server runs EWP {1}, where it fails or gives something else. Use a longer format such as 'HH:mm'.", fmt, Srv); return null; }
                    if (n == "realtime" && seg0.Length > 1 && !Fl(seg0[1], out up)) up = 0;
                    // A format .NET can't use throws FormatException, which is caught below as an
                    // error step.
                    try
                    {
                        // time shows a fixed moment, 42 days after 2000-01-01 06:30 UTC, which is
                        // 12 February. 'HH:mm' gives 06:30 and 'dd' gives 12.
                        DateTimeOffset tt = n == "time" ? new DateTimeOffset(2000, 1, 1, 6, 30, 0, TimeSpan.Zero).AddDays(42) : DateTimeOffset.UtcNow.AddHours(up);
                        // A one-letter format gets a '%' so that .NET reads it as a custom format:
                        // '%d' is the day number, while 'd' alone would be the standard short
                        // date.
                        string res = tt.ToString(fmt.Length == 1 ? "%" + fmt : fmt, CultureInfo.InvariantCulture);
                        what = n == "time" ? M(Loc.F("expr.what_time", "the game time in format '{0}' (example: day 42 at 06:30; day 0 = 2000-01-01)", fmt)) : seg0.Length <= 1 ? Loc.F("expr.what_realtime_local", "the real time now in format '{0}' (the server's own time zone, without daylight saving)", fmt) : Loc.F("expr.what_realtime_offset", "the real time now in format '{0}', {1} hours from UTC", fmt, up);
                        return res;
                    }
                    catch { what = ErrorMark + " " + Loc.F("expr.err_bad_date_format", "'{0}' is not a date format EWP can use, so this whole value fails.", fmt); return null; }
            }
            // Any other Known function with a value gives '1'.
            what = M(Loc.F("expr.what_fn_in_game", "{0} of '{1}' (only known in game; example 1)", n, v));
            return "1";
        }

        // Vector math: the parts are split by '_', each a vector x,z,y or a
        // number that counts for all three axes.
        private static string VecMath(string n, string v, string def, out string what)
        {
            // Each '_' part is either a three-number x,z,y vector or one number for every axis.
            // 'add_1,2,3_4,5,6' gives 5,7,9 and 'mul_1,2,3_2' gives 2,4,6.
            string[] parts = v.Split('_');
            var vecs = new List<float[]>();
            foreach (string t in parts)
            {
                string[] fs = t.Split(',');
                // All three numbers must read as floats.
                if (fs.Length == 3 && fs.All(y => Fl(y, out _))) { vecs.Add(fs.Select(y => { Fl(y, out float f); return f; }).ToArray()); continue; }
                // Two numbers, or three that don't all read, are left to the game, giving the
                // default or '0,0,0'.
                if (fs.Length == 2 || fs.Length == 3) { what = M(Loc.F("expr.what_vec_in_game", "vector math with '{0}' (only known in game)", t)); return def ?? "0,0,0"; }
                // A number next to vectors is for all three axes ('add_5.5')
                if (fs.Length == 1 && TryCalc(t, out double cu)) { float f = (float)cu; vecs.Add(new[] { f, f, f }); continue; }
                // A single number is read by TryCalc, so 'mul_1,2,3_2*3' gives 6,12,18; any other
                // part gives the default or empty.
                what = M(Loc.F("expr.what_vec_unreadable", "vector math: '{0}' can't be read, so {1}", t, def != null ? Loc.F("expr.its_default", "its default '{0}'", def) : Loc.T("expr.empty_no_default", "empty (no default)")));
                return def ?? "";
            }
            // Split gives at least one part, and each part is either added or returns, so vecs[0]
            // exists; it is copied into the running result.
            float[] acc = (float[])vecs[0].Clone();
            for (int k = 1; k < vecs.Count; k++)
            {
                for (int a = 0; a < 3; a++)
                {
                    // Division checks each axis of the divisor, and a single 0 gives the default.
                    if (n == "div" && vecs[k][a] == 0) { what = M(Loc.F("expr.what_vec_div_zero", "vector math: dividing by 0 gives the default, so {0}", def != null ? "'" + def + "'" : Loc.T("expr.empty_no_default", "empty (no default)"))); return def ?? ""; }
                    acc[a] = n == "add" ? acc[a] + vecs[k][a] : n == "sub" ? acc[a] - vecs[k][a] : n == "mul" ? acc[a] * vecs[k][a] : acc[a] / vecs[k][a];
                }
            }
            what = Loc.F("expr.what_vec", "vector math ({0}) on {1}, per axis x,z,y (a plain number counts for every axis)", n, string.Join(" " + Loc.T("expr.and", "and") + " ", parts));
            // Writes each axis with up to 5 decimals, joined with ','.
            return string.Join(",", acc.Select(Fmt5));
        }

        // Expands iter/iter2 into the items the operation works on.
        private static string Iter(string n, string v, string def, out string what)
        {
            // The layout is op, from and to (plus jFrom and jTo for iter2), then the template,
            // which may hold more '_'. 'iter_add_1_3_par_i' gives op 'add', i from 1 to 3 and
            // template 'par_i'.
            string[] p = v.Split('_');
            bool two = n == "iter2";
            int head = two ? 6 : 4;
            string d = def ?? "";
            string shape = two ? "iter2_OP_iFrom_iTo_jFrom_jTo_TEMPLATE" : "iter_OP_from_to_TEMPLATE";
            int i0 = 0, i1 = 0, j0 = 0, j1 = 0;
            // The length test comes first, so the index reads can't go past the parts.
            if (p.Length < head || !In(p[1], out i0) || !In(p[2], out i1) || (two && (!In(p[3], out j0) || !In(p[4], out j1))))
            { what = M(Loc.F("expr.what_iter_needs", "{0} needs {1}, {2}", n, shape, Gives(def))); return d; }
            string op = p[0];
            string template = string.Join("_", p.Skip(head - 1));
            // With default 0, 'par_i' becomes 'par_i=0', so each item keeps the default.
            if (d != "" && !template.Contains("=")) template += "=" + d;   // the default travels onto each item
            // An empty op or template, or a from past its to, gives the default or empty.
            if (op == "" || template == "" || i0 > i1 || (two && j0 > j1)) { what = M(Loc.F("expr.what_iter_nothing", "nothing to repeat (empty, or the 'from' is past the 'to'), {0}", def != null ? Loc.F("expr.gives_default", "so its default '{0}'", def) : Loc.T("expr.so_empty", "so empty"))); return d; }
            // More than 100 items are not listed; the long math keeps i1 - i0 + 1 from wrapping.
            if (((long)i1 - i0 + 1) * (two ? (long)j1 - j0 + 1 : 1) > 100) { what = M(Loc.F("expr.what_iter_too_many", "{0}: too many items to show here (only known in game)", n)); return def ?? "1"; }
            var items = new List<string>();
            // j is the outer loop, so items run through i first: for iter2 with i 1..2 and j 0..1
            // the order is (1,0), (2,0), (1,1), (2,1).
            for (long jcur = two ? j0 : 0; jcur <= (two ? j1 : 0); jcur++)
                for (long icur = i0; icur <= i1; icur++)
                {
                    // i/j are written as whole words.
                    string item = IterFill(template, "i", icur.ToString(CultureInfo.InvariantCulture));
                    if (two) item = IterFill(item, "j", jcur.ToString(CultureInfo.InvariantCulture));
                    // Numbers and items already in < > are kept as they are; others are wrapped,
                    // so 'par_1' becomes '<par_1>'.
                    items.Add(item.StartsWith("<") && item.EndsWith(">") || Fl(item, out _) ? item : "<" + item + ">");
                }
            what = Loc.F("expr.what_iter_fills", "fills in '{0}' for i = {1}..{2}", template, i0, i1) + (two ? " " + Loc.F("expr.what_iter_and_j", "and j = {0}..{1}", j0, j1) : "") + (items.Count > 1 ? ", " + Loc.F("expr.what_iter_then_op", "then '{0}' works on all of them (EWP reads the new text again below)", op) : "");
            // A single item is returned alone. Several become a new token such as
            // '<add_<par_1>_<par_2>_<par_3>>', which Resolve reads again so that the items and
            // then op are worked out.
            return items.Count == 1 ? items[0] : "<" + op + "_" + string.Join("_", items) + ">";
        }

        // Replaces token only where it stands on its own, not inside a longer word or number.
        private static string IterFill(string s, string token, string with)
        {
            // Replaces token only where neither neighbour is a letter or digit. In 'par_i_pi_i2'
            // only the 'i' after 'par_' changes, since '_' is not a letter.
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (string.CompareOrdinal(s, i, token, 0, token.Length) == 0
                    && (i == 0 || !char.IsLetterOrDigit(s[i - 1]))
                    && (i + token.Length == s.Length || !char.IsLetterOrDigit(s[i + token.Length]))) { sb.Append(with); i += token.Length - 1; continue; }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }


        // The condition with its <...> values blanked out, and with blankQuotes
        // also the quoted text.
        private static string Outside(string c, bool blankQuotes)
        {
            // Keeps every position, so indexes in the result match c; value spans become spaces.
            var sb = new StringBuilder(c);
            foreach (var v in ConditionValues(c)) for (int k = v.Key; k < v.Value; k++) sb[k] = ' ';
            if (!blankQuotes) return sb.ToString();
            char quote = '\0';
            for (int i = 0; i < sb.Length; i++)
            {
                char ch = sb[i];
                if (quote != '\0') { if (ch == quote) quote = '\0'; sb[i] = ' '; continue; }
                // A quote opens only at the start or after white space or one of ()<>=!, so the
                // apostrophe in a word such as don't does not open one. The quoted text and its
                // quotes become spaces, and an unclosed quote blanks the rest. <prefab> = 'a==b'
                // leaves only the '=' outside.
                if ((ch == '\'' || ch == '"') && (i == 0 || char.IsWhiteSpace(sb[i - 1]) || "()<>=!".IndexOf(sb[i - 1]) >= 0)) { quote = ch; sb[i] = ' '; }
            }
            return sb.ToString();
        }

        // How a script condition is checked.
        private static void DescribeCondition(string text, List<string> steps)
        {
            // Quoted text and values are blanked, so only the condition's own operators are seen.
            string cond = Outside(text ?? "", true);
            // '==' is reported alone; the '=' note is given only when there is no '=='.
            if (cond.Contains("=="))
                steps.Add(Loc.T("expr.cond_double_eq_step", "'==' is not an operator EWP knows: the whole condition can't be read, EWP logs 'Invalid condition' and this script never runs. Write a single '='."));
            else if (CondEq.IsMatch(cond))
                steps.Add(Loc.T("expr.cond_eq", "'=' and '!=' compare as numbers when both sides are numbers (differences below 0.0000001 don't count), otherwise as text ignoring case") + (SrvOlder("1.65") ? ". " + Loc.F("expr.cond_eq_old_server", "This server runs EWP {0}: a '*' there is plain text (wildcards after '=' need EWP 1.65).", Srv) : "; " + Loc.T("expr.cond_eq_wildcard", "a '*' on the right side is a wildcard (EWP 1.65+).")));
            if (CondIn.IsMatch(cond))
                steps.Add(Loc.T("expr.cond_in", "'a in b' is true when a appears anywhere inside the text b, ignoring case ('Boar in Boar_piggy' is true). A value group on the right gives all its values joined with ','."));
            // Any '<' or '>' left after the values are blanked is a comparison.
            if (cond.IndexOf('>') >= 0 || cond.IndexOf('<') >= 0)
                steps.Add(Loc.T("expr.cond_compare", "'>', '<', '>=' and '<=' are false when either side is not a number."));
        }

        private static void ConditionIssues(string text, List<Issue> res)
        {
            // Same '==' test as DescribeCondition; the issue has no Token because it concerns the
            // whole condition.
            if (Outside(text, true).Contains("=="))
                res.Add(new Issue { What = Loc.T("expr.cond_double_eq", "'==' is not an operator EWP knows: the whole condition can't be read, EWP logs 'Invalid condition' and this script never runs."), Fix = Loc.T("expr.fix_single_eq", "Write a single '=' (and '!=' for 'not equal').") });
            // Quotes are kept here so that CondWild can match = "Bo*".
            if (SrvOlder("1.65") && CondWild.IsMatch(Outside(text, false)))
                res.Add(new Issue { What = Loc.F("expr.cond_wildcard_old_server", "A '*' after '=' or '!=' is a wildcard only from EWP 1.65; this server runs EWP {0}, where it is plain text, so the check compares against a real '*'.", Srv), Fix = Loc.T("expr.fix_use_in", "Use 'in' instead, e.g. 'Boar in <prefab>' is true when the prefab name contains Boar.") });
        }

        // Regexes, pre-compiled for speed.

        // - an inner <...> that uses i or j on its own: EWP works it out before i/j are filled in.
        private static readonly Regex IterNested = new Regex(@"<[^<>]*(?<![A-Za-z0-9])[ij](?![A-Za-z0-9])[^<>]*>", RegexOptions.Compiled);

        // - Usage of words/par. Used for the Example parameter so every part shows without a manual setting.
        private static readonly Regex WordUse = new Regex(@"<(?:rest_|par_?)(\d)", RegexOptions.Compiled);
        // - '=' that is not part of '<=' or '>='.
        private static readonly Regex CondEq = new Regex(@"(?<![<>])=", RegexOptions.Compiled);
        // - "in" surrounded by spaces or parentheses.
        private static readonly Regex CondIn = new Regex(@"(^|[\s()])in([\s()]|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // - '=' followed by a value with a '*' in it: a wildcard from 1.65 on.
        private static readonly Regex CondWild = new Regex(@"(?<![<>])=\s*['""]?[^\s()'""]*\*", RegexOptions.Compiled);

        /// <summary>
        /// Explain takes these in turn after 'word0' to pad the example parameter.
        /// </summary>
        private static readonly string[] SampleWords = { "Foo", "Bar", "Baz" };
    }
}
