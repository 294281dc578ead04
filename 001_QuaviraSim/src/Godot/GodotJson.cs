/*
 * Parses JSON with one Parser that holds the text, a public cursor and a line counter. Parse skips
 * whitespace, reads a single value and then demands that only whitespace remains. Value looks at
 * the first character and hands off to the object, array, string or number readers or to the three
 * literal words. The object and array readers call back into Value one level deeper, so nesting
 * beyond 512 levels throws rather than recursing on. Errors are built through Error, so each
 * carries the line reached so far.
 */
using System.Globalization;
using System.Text;

namespace Quavira.Sim.Godot;

/// <summary>
/// JSON text to values as the engine's JSON.parse gives them: objects as GdDict in insertion order,
/// arrays as GdArray, every number as a double, and true/false/null. A trailing comma before a
/// closing bracket is accepted. A malformed text throws <see cref="JsonError"/> with its 1-based line.
/// </summary>
public static class GodotJson
{
    public sealed class JsonError : Exception
    {
        public int Line { get; }
        public JsonError(string message, int line) : base(message) => Line = line;
    }

    public static object Parse(string text)
    {
        var p = new Parser(text);
        p.SkipSpace();
        object v = p.Value(0);
        p.SkipSpace();
        // Anything after the top-level value, as in "1 2", is an error.
        if (p.Pos < text.Length) throw p.Error("Expected 'EOF'");
        return v;
    }

    private sealed class Parser
    {
        private readonly string s;
        /// <summary>
        /// Public so Parse can check for leftover input after the value.
        /// </summary>
        public int Pos;
        /// <summary>
        /// Starts at 1 and counts newlines passed both in whitespace and inside strings.
        /// </summary>
        private int line = 1;
        public Parser(string text) => s = text;

        public JsonError Error(string msg) => new(msg, line);

        public void SkipSpace()
        {
            while (Pos < s.Length && char.IsWhiteSpace(s[Pos])) { if (s[Pos] == '\n') line++; Pos++; }
        }

        /// <summary>
        /// At the end of the text Peek gives '\0', which matches no structural character, so the
        /// loops report an error instead of indexing past the end.
        /// </summary>
        private char Peek() => Pos < s.Length ? s[Pos] : '\0';

        public object Value(int depth)
        {
            if (depth > 512) throw Error("JSON structure is too deep");
            if (Pos >= s.Length) throw Error("Expected value, got EOF.");
            char c = s[Pos];
            switch (c)
            {
                case '{': return Object(depth);
                case '[': return Array(depth);
                case '"': return String();
            }
            // Only '-' or a digit starts a number, so "+1" and ".5" fall through to the
            // unexpected-character error.
            if (c == '-' || char.IsAsciiDigit(c)) return Number();
            // Word matches a prefix only; "trueish" reads as true, and the leftover "ish" then
            // fails in the caller.
            if (Word("true")) return true;
            if (Word("false")) return false;
            if (Word("null")) return null;
            throw Error($"Unexpected character '{c}'");
        }

        private bool Word(string w)
        {
            if (string.CompareOrdinal(s, Pos, w, 0, w.Length) != 0) return false;
            Pos += w.Length;
            return true;
        }

        private GdDict Object(int depth)
        {
            var d = new GdDict();
            Pos++;
            while (true)
            {
                SkipSpace();
                // A ',' loops back here, so a '}' straight after a comma closes the object; this
                // is what lets a trailing comma through.
                if (Peek() == '}') { Pos++; return d; }
                if (Peek() != '"') throw Error("Expected key");
                string key = String();
                SkipSpace();
                if (Peek() != ':') throw Error("Expected ':'");
                Pos++;
                SkipSpace();
                d[key] = Value(depth + 1);
                SkipSpace();
                if (Peek() == ',') { Pos++; continue; }
                if (Peek() == '}') { Pos++; return d; }
                throw Error("Expected '}' or ','");
            }
        }

        private GdArray Array(int depth)
        {
            var a = new GdArray();
            Pos++;
            while (true)
            {
                SkipSpace();
                // The same loop-back accepts a trailing comma in arrays.
                if (Peek() == ']') { Pos++; return a; }
                a.Add(Value(depth + 1));
                SkipSpace();
                if (Peek() == ',') { Pos++; continue; }
                if (Peek() == ']') { Pos++; return a; }
                throw Error("Expected ']' or ','");
            }
        }

        private string String()
        {
            var sb = new StringBuilder();
            Pos++;
            while (true)
            {
                if (Pos >= s.Length) throw Error("Unterminated string");
                char c = s[Pos++];
                if (c == '"') return sb.ToString();
                // A raw newline inside a string is kept and counted.
                if (c == '\n') line++;
                if (c != '\\') { sb.Append(c); continue; }
                if (Pos >= s.Length) throw Error("Unterminated string");
                char e = s[Pos++];
                switch (e)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'u':
                        if (Pos + 4 > s.Length || !int.TryParse(s.AsSpan(Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            throw Error("Malformed hex constant in string");
                        sb.Append((char)code);
                        Pos += 4;
                        break;
                    default: throw Error("Invalid escape sequence");
                }
            }
        }

        private double Number()
        {
            int start = Pos;
            if (Peek() == '-') Pos++;
            while (Pos < s.Length && (char.IsAsciiDigit(s[Pos]) || s[Pos] is '.' or 'e' or 'E' or '+' or '-')) Pos++;
            if (!double.TryParse(s.AsSpan(start, Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                throw Error("Malformed number");
            return v;
        }
    }
}
