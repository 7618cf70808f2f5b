/*
 * Compiles rule text written in a subset of YARA into rule objects whose conditions are delegates,
 * and runs those rules over byte buffers. Compile strips comments, finds each rule header and its
 * matching brace, and splits the body into meta, strings and condition sections. Strings become
 * literal byte patterns, hex value/mask pairs or regexes, and a recursive-descent parser turns the
 * condition into a predicate. Scan evaluates each predicate through a YaraEval over one YaraData
 * shared by the whole call, which carries the time budget. Rules that fail to parse with the
 * caught exception types are listed in the optional skipped list instead of stopping compilation.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BelveVan.Core.Detection;

/// <summary>
/// A pure-.NET subset of YARA: compiles rules into predicates over byte buffers.
///
/// Supported: rule headers, meta, text strings ("..." with ascii / wide / nocase
/// / fullword / private, and \n \r \t \xNN escapes), hex strings with
/// ?? wildcards, regular expressions with i / s flags, and the condition
/// operators not / and / or, any of, all of, N of, #count comparisons, filesize
/// and uint8/16/32 comparisons. Unsupported rules are reported and skipped,
/// so an odd community rule never takes the build down.
/// </summary>
public static class YaraLite
{
    /// <summary>
    /// Walks the comment-free text one rule at a time, with pos marking where the next header
    /// search begins. If a rule fails to parse, it is only skipped and the search resumes after its
    /// closing brace. A header with no closing brace ends compilation, but the rules already
    /// compiled are still returned.
    /// </summary>
    public static List<YaraRule> Compile(string source, List<string>? skipped = null)
    {
        var rules = new List<YaraRule>();
        var text = StripComments(source);
        int pos = 0;

        // \G anchors each search at pos, and the lazy [\s\S]*? consumes whatever lies between
        // rules, so the match lands on the next header. Any private/global prefixes and a ": tags"
        // list are accepted and then discarded.
        var header = new Regex(
            @"\G[\s\S]*?\b(?:(?:private|global)\s+)*rule\s+([A-Za-z_]\w*)\s*(?::[\w\s]*?)?\{",
            RegexOptions.CultureInvariant);

        while (true)
        {
            var match = header.Match(text, pos);
            if (!match.Success) break;

            // The match always ends with the opening brace, so its index is Index + Length - 1;
            // for "rule a {" at index 0, that is 0 + 8 - 1 = 7.
            int open = match.Index + match.Length - 1;
            int close = FindClosingBrace(text, open);
            if (close < 0)
            {
                skipped?.Add($"{match.Groups[1].Value}: missing closing brace");
                break;
            }

            var name = match.Groups[1].Value;
            var body = text[(open + 1)..close];
            // Moving past the brace before parsing means a rule that throws below still does not
            // stall the loop on the same header.
            pos = close + 1;

            // Only the four listed exception types are turned into skipped entries; any other
            // exception escapes Compile.
            try
            {
                rules.Add(ParseRule(name, body));
            }
            catch (Exception e) when (e is NotSupportedException or FormatException or ArgumentException or OverflowException)
            {
                skipped?.Add($"{name}: {e.Message}");
            }
        }
        return rules;
    }

    /// <summary>Default time budget handed to a scan.</summary>
    public static readonly TimeSpan ScanBudget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Rules whose condition references the file layout ("uint32(0)",
    /// "filesize") are not run over memory buffers, where header checks
    /// would not read a file's own header.
    /// </summary>
    public static List<YaraMatch> Scan(IReadOnlyList<YaraRule> rules, byte[] data) =>
        Scan(rules, data, data.Length, false);

    /// <summary>
    /// The memory flag is forwarded so that rules flagged UsesFileLayout are skipped; the default
    /// budget applies, and the incomplete flag is discarded.
    /// </summary>
    public static List<YaraMatch> Scan(IReadOnlyList<YaraRule> rules, byte[] data, int length, bool memory) =>
        Scan(rules, data, length, memory, ScanBudget, out _);

    /// <summary>
    /// Runs the rules against <paramref name="data"/>.
    /// <paramref name="length"/> is the number of meaningful bytes at the start of
    /// the buffer, <paramref name="budget"/> bounds how long the scan may run and
    /// <paramref name="incomplete"/> is set when a rule had to be abandoned.
    /// </summary>
    public static List<YaraMatch> Scan(
        IReadOnlyList<YaraRule> rules, byte[] data, int length, bool memory, TimeSpan budget, out bool incomplete)
    {
        var matches = new List<YaraMatch>();
        incomplete = false;
        // With no rules or no meaningful bytes, an empty list is returned and incomplete stays
        // false.
        if (rules.Count == 0 || length <= 0) return matches;

        // The length is clamped to the buffer, so a length of 100 on a 64-byte array scans 64
        // bytes. One YaraData serves every rule in this call, so the budget checks below apply
        // across the rules together.
        var doc = new YaraData(data, Math.Min(length, data.Length), budget);
        foreach (var rule in rules)
        {
            if (memory && rule.UsesFileLayout) continue;
            // Once the budget runs out, the remaining rules are not attempted and the result is
            // marked incomplete.
            if (doc.Expired()) { incomplete = true; break; }
            var eval = new YaraEval(rule, doc);
            // The flag is reset per rule, so one rule's interruption does not mark the next rule's
            // result.
            doc.Interrupted = false;
            bool hit;
            try
            {
                hit = rule.Condition(eval);
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                hit = false; // out-of-range reads count as no match
            }
            // A rule that timed out or was interrupted is dropped even if its predicate returned
            // true, because a partial evaluation is not trusted as a match.
            if (doc.TimedOut || doc.Interrupted)
                incomplete = true; // a rule that could not finish is never reported
            else if (hit)
                matches.Add(new YaraMatch(rule, eval.Matched));
        }
        return matches;
    }

    private static string StripComments(string source)
    {
        var sb = new StringBuilder(source.Length);
        bool inString = false;
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (inString)
            {
                sb.Append(c);
                // The backslash and the character after it are copied together, so an escaped
                // quote does not end the string.
                if (c == '\\' && i + 1 < source.Length) sb.Append(source[++i]);
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') { inString = true; sb.Append(c); continue; }
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                int end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? source.Length : end + 1;
                // A single space stands in for the comment, so tokens on either side of it are not
                // joined.
                sb.Append(' ');
                continue;
            }
            // "//" counts as a comment only at the start of the text or after whitespace.
            // Sequences inside a regex such as "/a//" stay intact.
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/' &&
                (i == 0 || char.IsWhiteSpace(source[i - 1])))
            {
                while (i < source.Length && source[i] != '\n') i++;
                // The scan stops on the newline and the for-loop increment skips it, so one '\n'
                // is appended to keep the line break.
                sb.Append('\n');
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Depth starts at 0 and rises to 1 on the brace at open; the index where it falls back to 0 is
    /// returned. Braces inside quotes are ignored, and a backslash there skips the next character.
    /// Unbalanced text gives -1.
    /// </summary>
    private static int FindClosingBrace(string text, int open)
    {
        int depth = 0;
        bool inString = false;
        for (int i = open; i < text.Length; i++)
        {
            char c = text[i];
            if (inString)
            {
                if (c == '\\') i++;
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') { inString = true; continue; }
            if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Each section's content runs from the end of its keyword's colon to the start of the next
    /// keyword, or to the end of the body. If a keyword repeats, a later condition overrides an
    /// earlier one.
    /// </summary>
    private static YaraRule ParseRule(string name, string body)
    {
        var rule = new YaraRule { Name = name };
        var sections = Sections(body);
        if (sections.Count == 0) throw new FormatException("no condition");

        // A rule must have a condition; "meta" and "strings" are optional.
        string? condition = null;
        for (int i = 0; i < sections.Count; i++)
        {
            int start = sections[i].End;
            int end = i + 1 < sections.Count ? sections[i + 1].Start : body.Length;
            string content = body[start..end];
            switch (sections[i].Name)
            {
                case "meta": ParseMeta(rule, content); break;
                case "strings": ParseStrings(rule, content); break;
                case "condition": condition = content; break;
            }
        }
        if (string.IsNullOrWhiteSpace(condition)) throw new FormatException("no condition");
        // The condition is parsed only after the loop, so rule.Strings is complete even when the
        // condition section comes first. This matters because the parser checks string ids against
        // that list.
        rule.Condition = new ConditionParser(condition, rule).Parse();
        return rule;
    }

    /// <summary>Start index and content offset of each top-level section keyword.</summary>
    private static List<(string Name, int Start, int End)> Sections(string body)
    {
        var result = new List<(string, int, int)>();
        // \G restricts the match to position i, so the regex tests only the current character
        // rather than searching ahead.
        var marker = new Regex(@"\G(meta|strings|condition)\s*:", RegexOptions.CultureInvariant);
        bool inString = false;
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            if (inString)
            {
                if (c == '\\') i++;
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') { inString = true; continue; }
            // Only a keyword that starts a word counts: an identifier such as
            // "$my_condition" must not start a new section.
            bool atWordStart = i == 0 || !(char.IsLetterOrDigit(body[i - 1]) || body[i - 1] is '#' or '$' or '_');
            if (!atWordStart) continue;
            var m = marker.Match(body, i);
            if (m.Success)
            {
                // Start is the keyword's index and End is just past the colon; "condition:" at
                // index 5 gives (condition, 5, 15).
                result.Add((m.Groups[1].Value, i, i + m.Length));
                // Jumps past the marker so the keyword text is not rescanned.
                i += m.Length - 1;
            }
        }
        return result;
    }

    private static void ParseMeta(YaraRule rule, string content)
    {
        // The unanchored regex picks out every key = value pair, whether the value is a quoted
        // string, an integer or true/false. Quoted values are unescaped, numbers and booleans are
        // stored as their text, and a repeated key overwrites the earlier value.
        foreach (Match m in Regex.Matches(content,
            @"(\w+)\s*=\s*(?:""((?:[^""\\]|\\.)*)""|(-?\d+)|(true|false))"))
        {
            rule.Meta[m.Groups[1].Value] = m.Groups[2].Success ? Unescape(m.Groups[2].Value)
                : m.Groups[3].Success ? m.Groups[3].Value
                : m.Groups[4].Value;
        }
    }

    /// <summary>
    /// Reads entries of the form "$id = value modifiers" until only whitespace remains. Each entry
    /// becomes one YaraString holding literal byte patterns, hex values and masks, or a regex. Any
    /// text that does not start with '$' aborts the rule.
    /// </summary>
    private static void ParseStrings(YaraRule rule, string content)
    {
        int i = 0;
        int anon = 0;
        while (true)
        {
            while (i < content.Length && char.IsWhiteSpace(content[i])) i++;
            if (i >= content.Length) break;
            if (content[i] != '$')
                throw new FormatException("unexpected text in strings near \"" + Snippet(content, i) + "\"");

            int idStart = i++;
            while (i < content.Length && (char.IsLetterOrDigit(content[i]) || content[i] == '_')) i++;
            string id = content[idStart..i];
            // A bare "$" gets a generated id, so anonymous strings become $_anon0, $_anon1 and so
            // on, in order.
            if (id == "$") id = "$_anon" + anon++;

            while (i < content.Length && char.IsWhiteSpace(content[i])) i++;
            if (i >= content.Length || content[i] != '=')
                throw new FormatException($"expected '=' after {id}");
            i++;
            while (i < content.Length && char.IsWhiteSpace(content[i])) i++;
            if (i >= content.Length) throw new FormatException($"{id} has no value");

            var s = new YaraString { Id = id };
            if (content[i] == '"')
            {
                // Scans to the closing quote, stepping over any escaped character two positions at
                // a time.
                int end = i + 1;
                while (end < content.Length && content[end] != '"') end += content[end] == '\\' ? 2 : 1;
                // The text is taken as its UTF-8 bytes, one Latin1 char each, before escapes are
                // read, so "é" becomes C3 A9.
                string literal = Unescape(Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(content[(i + 1)..end])));
                i = end + 1;

                var mods = ReadModifiers(content, ref i);
                foreach (var m in mods)
                {
                    if (m is not ("ascii" or "wide" or "nocase" or "fullword" or "private"))
                        throw new NotSupportedException($"string modifier \"{m}\" is not supported");
                }
                s.NoCase = mods.Contains("nocase");
                s.FullWord = mods.Contains("fullword");
                // Text matching is byte oriented: both encodings are plain byte
                // patterns.
                bool wide = mods.Contains("wide");
                // ascii is the default when wide is absent. Giving both modifiers stores both
                // patterns.
                bool ascii = mods.Contains("ascii") || !wide;
                var value = Encoding.Latin1.GetBytes(literal);
                // For nocase, the stored pattern is lowercased before the wide form is derived
                // from it.
                if (s.NoCase) value = YaraData.LowerAscii(value);
                if (ascii) s.Literals.Add(value);
                // The wide form puts a zero byte after each byte, so the bytes 61 62 become 61 00
                // 62 00.
                if (wide) s.Literals.Add(value.SelectMany(b => new byte[] { b, 0 }).ToArray());
                // An empty literal is rejected here, after the patterns were added; the exception
                // discards the whole rule anyway.
                if (value.Length == 0) throw new FormatException($"{id} is empty");
            }
            else if (content[i] == '{')
            {
                // The hex body ends at the first '}' after the opening brace.
                int end = content.IndexOf('}', i);
                if (end < 0) throw new FormatException($"{id}: unterminated hex string");
                ParseHex(s, content[(i + 1)..end]);
                i = end + 1;
                // "private" is the only modifier accepted on hex strings.
                foreach (var m in ReadModifiers(content, ref i))
                    if (m != "private") throw new NotSupportedException($"hex modifier \"{m}\" is not supported");
            }
            else if (content[i] == '/')
            {
                // The regex body runs to the first slash that is not escaped.
                int end = i + 1;
                while (end < content.Length && content[end] != '/') end += content[end] == '\\' ? 2 : 1;
                string pattern = content[(i + 1)..end];
                i = end + 1;
                var flags = RegexOptions.CultureInvariant;
                // Letters that directly follow the closing slash are read as flags: 'i' maps to
                // IgnoreCase and 's' to Singleline.
                while (i < content.Length && char.IsLetter(content[i]))
                {
                    if (content[i] == 'i') flags |= RegexOptions.IgnoreCase;
                    else if (content[i] == 's') flags |= RegexOptions.Singleline;
                    i++;
                }
                foreach (var m in ReadModifiers(content, ref i))
                {
                    if (m == "nocase") flags |= RegexOptions.IgnoreCase;
                    else if (m is not ("ascii" or "private")) throw new NotSupportedException($"regex modifier \"{m}\" is not supported");
                }
                // An invalid pattern throws ArgumentException from Regex; it is rethrown as
                // FormatException so that Compile records the rule as skipped.
                try { s.Regex = CompileRegex(pattern, flags); }
                catch (ArgumentException) { throw new FormatException($"{id}: invalid regular expression"); }
            }
            else
            {
                throw new FormatException($"{id}: unsupported value");
            }
            rule.Strings.Add(s);
        }
    }

    /// <summary>
    /// Patterns run against whole buffers, where a backtracking engine can
    /// stall on one unlucky alternation. NonBacktracking keeps each scan linear
    /// in the buffer size; the rare pattern it cannot express falls back to a
    /// bounded backtracker.
    /// </summary>
    internal static Regex CompileRegex(string pattern, RegexOptions flags)
    {
        // Both paths set a 500 ms match timeout. The fallback runs when NonBacktracking rejects a
        // construct it cannot handle, such as a backreference or a lookaround.
        try
        {
            return new Regex(pattern, flags | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(500));
        }
        catch (NotSupportedException)
        {
            return new Regex(pattern, flags, TimeSpan.FromMilliseconds(500));
        }
    }

    /// <summary>Reads modifiers such as "wide ascii"; modifiers with arguments such as "xor(...)" are rejected.</summary>
    private static List<string> ReadModifiers(string content, ref int i)
    {
        // Reads words separated only by spaces or tabs and leaves i on the first character that is
        // not part of a word. A newline therefore ends the modifier list, and the next entry
        // starts on the following line.
        var result = new List<string>();
        while (true)
        {
            while (i < content.Length && content[i] is ' ' or '\t') i++;
            int start = i;
            while (i < content.Length && char.IsLetterOrDigit(content[i])) i++;
            if (i == start) return result;
            result.Add(content[start..i]);
            if (i < content.Length && content[i] == '(')
                throw new NotSupportedException($"modifier \"{result[^1]}(...)\" is not supported");
        }
    }

    /// <summary>
    /// After whitespace is removed, each pair of digits yields a value byte and a mask byte; '?'
    /// clears that nibble of the mask. "4? ?F" gives values 40 0F and masks F0 0F, and "??" gives
    /// mask 00, which matches any byte.
    /// </summary>
    private static void ParseHex(YaraString s, string hex)
    {
        if (hex.IndexOfAny(new[] { '[', '(', '|', '~' }) >= 0)
            throw new NotSupportedException("hex jumps, alternatives and negation are not supported");

        string digits = new(hex.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The digits must fill whole bytes; empty input is rejected here as well.
        if (digits.Length == 0 || digits.Length % 2 != 0)
            throw new FormatException("hex string has an odd number of digits");

        var values = new byte[digits.Length / 2];
        var masks = new byte[digits.Length / 2];
        for (int i = 0; i < values.Length; i++)
        {
            char hi = digits[2 * i];
            char lo = digits[2 * i + 1];
            byte value = 0, mask = 0;
            if (hi != '?') { value |= (byte)(HexDigit(hi) << 4); mask |= 0xF0; }
            if (lo != '?') { value |= (byte)HexDigit(lo); mask |= 0x0F; }
            values[i] = value;
            masks[i] = mask;
        }
        s.HexValues = values;
        s.HexMasks = masks;
    }

    private static int HexDigit(char c)
    {
        if (!Uri.IsHexDigit(c)) throw new FormatException($"invalid hex digit '{c}'");
        return Convert.ToInt32(c.ToString(), 16);
    }

    /// <summary>
    /// Handles \n, \r, \t and \xNN. Any other escaped character stands for itself, so \" gives a
    /// quote and \\ gives a backslash. A trailing lone backslash is kept, and \x without two hex
    /// digits yields a plain 'x'.
    /// </summary>
    private static string Unescape(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] != '\\' || i + 1 >= value.Length) { sb.Append(value[i]); continue; }
            switch (value[++i])
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'x' when i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]):
                    // \xNN yields a char from 0 to 255, which the later Latin1 encoding maps back
                    // to that single byte.
                    sb.Append((char)Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                    break;
                default: sb.Append(value[i]); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Gives up to 20 characters from i, trimmed, for use in error messages.
    /// </summary>
    private static string Snippet(string s, int i) =>
        s.Substring(i, Math.Min(20, s.Length - i)).Trim();

    /// <summary>
    /// Recursive-descent parser for the YARA condition grammar, producing a
    /// predicate over compiled strings. Tokens are rule identifiers, numbers,
    /// keywords and the operators == != &lt; &lt;= &gt; &gt;= ( ) ,.
    /// </summary>
    private sealed class ConditionParser
    {
        private readonly List<string> _tokens;
        private readonly YaraRule _rule;
        private int _pos;

        public ConditionParser(string text, YaraRule rule)
        {
            _rule = rule;
            // Splits the condition into hex numbers, decimals with an optional KB or MB suffix, $
            // or # ids with an optional trailing '*', identifiers, two-character comparisons and
            // single characters. Any other non-space character becomes its own token, so Parse
            // reports it rather than skipping it.
            _tokens = Regex.Matches(text, @"0x[0-9A-Fa-f]+|\d+(?:KB|MB)?|[$#][A-Za-z0-9_]*\*?|[A-Za-z_]\w*|==|!=|<=|>=|[<>(),]|\S")
                .Select(m => m.Value)
                .ToList();
        }

        private string? Peek => _pos < _tokens.Count ? _tokens[_pos] : null;
        /// <summary>
        /// Running out of tokens while more are required raises FormatException, so truncated
        /// conditions skip the rule.
        /// </summary>
        private string Next() => _pos < _tokens.Count ? _tokens[_pos++] : throw new FormatException("condition ends early");

        private void Expect(string token)
        {
            if (Next() != token) throw new FormatException($"expected \"{token}\" in condition");
        }

        /// <summary>
        /// Precedence runs from loosest to tightest: or, then and, then not, then primaries. Any
        /// token left over after the top-level expression is rejected.
        /// </summary>
        public Func<YaraEval, bool> Parse()
        {
            var result = Or();
            if (Peek is not null) throw new NotSupportedException($"condition element \"{Peek}\" is not supported");
            return result;
        }

        private Func<YaraEval, bool> Or()
        {
            var left = And();
            while (Peek == "or")
            {
                _pos++;
                // Copying left into a local gives the lambda a fixed operand. Capturing left
                // directly would make the new delegate call itself after the reassignment.
                var l = left; var r = And();
                left = e => l(e) || r(e);
            }
            return left;
        }

        private Func<YaraEval, bool> And()
        {
            var left = Not();
            while (Peek == "and")
            {
                _pos++;
                var l = left; var r = Not();
                left = e => l(e) && r(e);
            }
            return left;
        }

        private Func<YaraEval, bool> Not()
        {
            // Recursion lets "not" stack, so "not not $a" parses.
            if (Peek == "not") { _pos++; var inner = Not(); return e => !inner(e); }
            return Primary();
        }

        private Func<YaraEval, bool> Primary()
        {
            string token = Next();
            if (token == "(")
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            if (token == "true") return _ => true;
            if (token == "false") return _ => false;
            // A plain "$a" is true on the first occurrence. Passing a limit of 1 lets the count
            // stop there.
            if (token.StartsWith('$') && !token.EndsWith('*'))
            {
                string id = Known(token);
                // Offset forms ("$a at 0", "$a in (0..100)") are rejected.
                if (Peek is "at" or "in")
                    throw new NotSupportedException("\"at\" / \"in\" offsets are not supported");
                return e => e.Count(id, 1) > 0;
            }
            if (token.StartsWith('#'))
            {
                string id = Known("$" + token[1..]);
                // Counting stops a little past the compared value, which is
                // all the comparison needs.
                var (op, value) = Comparison();
                // For "#a == 2" the limit is 3: finding a third hit already settles the
                // comparison. A negative value still gets a limit of 1, and values at or above
                // int.MaxValue are capped there.
                int limit = value >= int.MaxValue ? int.MaxValue : (int)Math.Max(value + 1, 1);
                return e => Compare(e.Count(id, limit), op, value);
            }
            // A digit token begins a quantifier only when "of" follows. Otherwise it falls through
            // to the unsupported error below.
            if (token is "any" or "all" || (char.IsDigit(token[0]) && Peek == "of"))
            {
                Expect("of");
                var set = StringSet();
                // The set is rebuilt on each evaluation because wildcard expansion depends on the
                // ids YaraEval reports. Over an empty set, "all of" is true and "any of" is false.
                if (token == "any") return e => set(e).Any(id => e.Count(id, 1) > 0);
                if (token == "all") return e => set(e).All(id => e.Count(id, 1) > 0);
                long needed = Number(token);
                // "2 of ($a, $b, $c)" is true once at least two distinct ids have a hit.
                return e => set(e).Count(id => e.Count(id, 1) > 0) >= needed;
            }
            if (token == "filesize")
            {
                // Flagging the rule lets Scan skip it on memory buffers.
                _rule.UsesFileLayout = true;
                var (op, value) = Comparison();
                return e => Compare(e.Data.Length, op, value);
            }
            if (token is "uint8" or "uint16" or "uint32")
            {
                Expect("(");
                // The offset must be a literal number; expressions are not parsed here.
                long offset = Number(Next());
                Expect(")");
                var (op, value) = Comparison();
                int width = token == "uint8" ? 1 : token == "uint16" ? 2 : 4;
                _rule.UsesFileLayout = true;
                return e =>
                {
                    var bytes = e.Data.Bytes;
                    // Reads that would run past the meaningful length yield false instead of
                    // touching bytes beyond it.
                    if (offset < 0 || offset + width > e.Data.Length) return false;
                    long read = 0;
                    // Bytes are combined from the highest offset down, which gives little-endian
                    // order: 4D 5A at offset 0 read as uint16 give 0x5A4D.
                    for (int b = width - 1; b >= 0; b--) read = (read << 8) | bytes[offset + b];
                    return Compare(read, op, value);
                };
            }
            throw new NotSupportedException($"condition element \"{token}\" is not supported");
        }

        /// <summary>"($a, $b*)" or "them": the ids a quantifier ranges over.</summary>
        private Func<YaraEval, IEnumerable<string>> StringSet()
        {
            // "them" expands to every id YaraEval reports. In a list, an id ending in '*' is
            // expanded as a prefix. Distinct ensures that overlapping entries such as ($a*, $a1)
            // count each string once.
            string first = Next();
            if (first == "them")
                return e => e.Ids(null).ToList();
            if (first != "(") throw new FormatException("expected \"them\" or a list of strings");

            var parts = new List<string>();
            while (true)
            {
                string id = Next();
                if (!id.StartsWith('$')) throw new FormatException("expected a string identifier");
                parts.Add(id);
                string sep = Next();
                if (sep == ")") break;
                if (sep != ",") throw new FormatException("expected ',' or ')'");
            }
            return e => parts
                .SelectMany(p => p.EndsWith('*') ? e.Ids(p[..^1]) : new[] { p })
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// An undefined id raises a FormatException while the condition is being parsed, so the
        /// rule is reported as skipped rather than failing at scan time.
        /// </summary>
        private string Known(string id)
        {
            if (_rule.Strings.All(s => s.Id != id))
                throw new FormatException("condition uses undefined string " + id);
            return id;
        }

        private (string Op, long Value) Comparison()
        {
            string op = Next();
            if (op is not ("==" or "!=" or "<" or "<=" or ">" or ">="))
                throw new FormatException("expected a comparison");
            return (op, Number(Next()));
        }

        /// <summary>
        /// A "0x" prefix is read as hex, and KB or MB multiplies by 1024 or 1048576, so "2KB" gives
        /// 2048. A value too large for a long raises OverflowException, which Compile catches.
        /// </summary>
        private static long Number(string t)
        {
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.Parse(t[2..], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture);
            long factor = 1;
            if (t.EndsWith("KB", StringComparison.Ordinal)) { factor = 1024; t = t[..^2]; }
            else if (t.EndsWith("MB", StringComparison.Ordinal)) { factor = 1048576; t = t[..^2]; }
            if (!long.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long value))
                throw new FormatException($"\"{t}\" is not a number");
            return value * factor;
        }

        /// <summary>
        /// Any operator not matched falls through to &gt;=; Comparison has already limited the
        /// operators to the six listed.
        /// </summary>
        private static bool Compare(long a, string op, long b) => op switch
        {
            "==" => a == b,
            "!=" => a != b,
            "<" => a < b,
            "<=" => a <= b,
            ">" => a > b,
            _ => a >= b,
        };
    }
}
