// Stand-in for Godot 3's global helpers: GD (print, load, random), RandomNumberGenerator (PCG32
// as Godot's), JSON with Godot 3's C# types, File and Directory on user://, OS, and the string
// extension. Real behaviour; the user folder is GODOT_USER_DIR or Godot's own.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Godot
{
    public enum Error { Ok = 0, Failed = 1, FileNotFound = 7, FileCantOpen = 12, ParseError = 43 }

    public static class StringExtensions
    {
        public static bool Empty(this string instance) => string.IsNullOrEmpty(instance);
    }

    public static class GD
    {
        private static readonly RandomNumberGenerator global = new RandomNumberGenerator();

        public static void Print(params object[] what) => Console.WriteLine(Join(what));
        public static void PrintErr(params object[] what) => Console.Error.WriteLine(Join(what));

        internal static string Join(object[] what)
        {
            var sb = new StringBuilder();
            foreach (var o in what) sb.Append(Str(o));
            return sb.ToString();
        }

        internal static string Str(object o)
        {
            if (o == null) return "Null";
            if (o is bool b) return b ? "True" : "False";
            if (o is float f) return Mathf.Str(f);
            if (o is double d) return d.ToString("0.#####", CultureInfo.InvariantCulture);
            return o.ToString();
        }

        public static void Randomize() => global.Randomize();
        public static uint Randi() => global.Randi();
        public static float Randf() => global.Randf();
        public static double RandRange(double from, double to) => from + global.Randf() * (to - from);

        public static Resource Load(string path) => ResourceLoader.Load(path);
        public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    }

    /// <summary>Godot's generator: PCG32 with the default stream, seeded as Godot seeds it.</summary>
    public class RandomNumberGenerator : Reference
    {
        private const ulong Inc = 1442695040888963407UL;
        private const ulong Mult = 6364136223846793005UL;
        private ulong seed;

        public ulong State { get; set; }

        public ulong Seed
        {
            get => seed;
            set
            {
                seed = value;
                State = 0;
                Next();
                State += value;
                Next();
            }
        }

        public RandomNumberGenerator() { Seed = 12047754176567800795UL; }

        private uint Next()
        {
            ulong old = State;
            State = unchecked(old * Mult + Inc);
            uint xorshifted = (uint)(((old >> 18) ^ old) >> 27);
            int rot = (int)(old >> 59);
            return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
        }

        private uint Bounded(uint bound)
        {
            uint threshold = unchecked((uint)-bound) % bound;
            while (true)
            {
                uint r = Next();
                if (r >= threshold) return r % bound;
            }
        }

        public void Randomize() => Seed = unchecked((ulong)DateTime.UtcNow.Ticks * 2654435761UL ^ (ulong)Environment.TickCount64);
        public uint Randi() => Next();
        public float Randf() => Next() / 4294967295f;

        /// <summary>Both ends are included.</summary>
        public int RandiRange(int from, int to)
        {
            if (from == to) return from;
            return (int)Bounded((uint)Math.Abs(from - to) + 1) + Math.Min(from, to);
        }
    }

    public class JSONParseResult : Reference
    {
        public Error Error { get; internal set; }
        public string ErrorString { get; internal set; } = "";
        public object Result { get; internal set; }
    }

    /// <summary>JSON with Godot 3's C# types: objects are Dictionary, arrays Array, numbers float.</summary>
    public static class JSON
    {
        /// <summary>
        /// indent and sortKeys are ignored in this stub, so the output is always compact, with keys
        /// in insertion order; Godot's JSON.Print indents with the given string and can sort the
        /// keys.
        /// </summary>
        public static string Print(object value, string indent = "", bool sortKeys = false)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case string s: WriteString(sb, s); break;
                case float f: sb.Append(Number(f)); break;
                case double d: sb.Append(Number(d)); break;
                case Enum e: sb.Append(Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture)); break;
                case IConvertible c when v is int || v is long || v is uint || v is ulong || v is short || v is byte:
                    sb.Append(c.ToString(CultureInfo.InvariantCulture)); break;
                case IDictionary dict:
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry kv in dict)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteString(sb, GD.Str(kv.Key));
                        sb.Append(':');
                        Write(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                case IEnumerable list:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (var o in list)
                    {
                        if (!firstItem) sb.Append(',');
                        firstItem = false;
                        Write(sb, o);
                    }
                    sb.Append(']');
                    break;
                default: WriteString(sb, GD.Str(v)); break;
            }
        }

        private static string Number(double d)
        {
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void WriteString(StringBuilder sb, string s)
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

        public static JSONParseResult Parse(string json)
        {
            var result = new JSONParseResult();
            try
            {
                int i = 0;
                result.Result = ParseValue(json, ref i);
                SkipWs(json, ref i);
                if (i != json.Length) throw new FormatException("Expected end of input at " + i);
            }
            catch (Exception e)
            {
                result.Result = null;
                result.Error = Error.ParseError;
                result.ErrorString = e.Message;
            }
            return result;
        }

        private static void SkipWs(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        private static object ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException("Unexpected end of input");
            char c = s[i];
            if (c == '{')
            {
                var d = new Collections.Dictionary();
                i++;
                SkipWs(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    SkipWs(s, ref i);
                    string key = ParseString(s, ref i);
                    SkipWs(s, ref i);
                    if (s[i++] != ':') throw new FormatException("Expected ':' at " + (i - 1));
                    d[key] = ParseValue(s, ref i);
                    SkipWs(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return d; }
                    throw new FormatException("Expected ',' or '}' at " + i);
                }
            }
            if (c == '[')
            {
                var a = new Collections.Array();
                i++;
                SkipWs(s, ref i);
                if (s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(ParseValue(s, ref i));
                    SkipWs(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return a; }
                    throw new FormatException("Expected ',' or ']' at " + i);
                }
            }
            if (c == '"') return ParseString(s, ref i);
            if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new FormatException("Unexpected character '" + c + "' at " + i);
            return float.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string ParseString(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("Expected string at " + i);
            i++;
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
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
    }

    /// <summary>Maps user:// to a real folder: GODOT_USER_DIR, else Godot's own for this game.</summary>
    internal static class UserDir
    {
        internal static string Root
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GODOT_USER_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        ".local", "share", "godot", "app_userdata", "BlockMerger");
                System.IO.Directory.CreateDirectory(dir);
                return dir;
            }
        }

        internal static string Globalize(string path) =>
            path.StartsWith("user://") ? Path.Combine(Root, path.Substring(7)) : path;
    }

    public class File : Reference
    {
        public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

        private string path;
        private string text;
        private int readPos;
        private StringBuilder written;

        public bool FileExists(string p) => System.IO.File.Exists(UserDir.Globalize(p));

        public Error Open(string p, ModeFlags mode)
        {
            path = UserDir.Globalize(p);
            // Every mode other than Read truncates the file here and leaves nothing to read, so
            // ReadWrite behaves as WriteRead; Godot's ReadWrite keeps the content and fails on a
            // missing file.
            if (mode == ModeFlags.Read)
            {
                if (!System.IO.File.Exists(path)) return Error.FileNotFound;
                text = System.IO.File.ReadAllText(path);
                readPos = 0;
            }
            else
            {
                // Missing parent folders are created here, whereas Godot's File.Open fails on a
                // path whose folder does not exist.
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                written = new StringBuilder();
                System.IO.File.WriteAllText(path, "");
            }
            return Error.Ok;
        }

        public string GetLine()
        {
            if (text == null || readPos >= text.Length) return "";
            int nl = text.IndexOf('\n', readPos);
            string line = nl < 0 ? text.Substring(readPos) : text.Substring(readPos, nl - readPos);
            readPos = nl < 0 ? text.Length : nl + 1;
            return line.TrimEnd('\r');
        }

        public string GetAsText(bool skipCr = false)
        {
            string t = text ?? "";
            return skipCr ? t.Replace("\r", "") : t;
        }

        public void StoreLine(string line) { written?.Append(line).Append('\n'); Flush(); }
        public void StoreString(string s) { written?.Append(s); Flush(); }

        private void Flush() { if (written != null) System.IO.File.WriteAllText(path, written.ToString()); }

        public void Close() { Flush(); written = null; text = null; }
    }

    public class Directory : Reference
    {
        public bool FileExists(string p) => System.IO.File.Exists(UserDir.Globalize(p));

        public Error Remove(string p)
        {
            string full = UserDir.Globalize(p);
            // Only files can be removed here; Godot's Directory.Remove also deletes an empty
            // folder, which this stub reports as Error.Failed.
            if (!System.IO.File.Exists(full)) return Error.Failed;
            System.IO.File.Delete(full);
            return Error.Ok;
        }
    }

    public static class OS
    {
        public enum SystemDir { Desktop, Dcim, Documents, Downloads, Movies, Music, Pictures, Ringtones }

        /// <summary>A desktop (X11): no store, no phone sensors.</summary>
        public static string GetName() => "X11";
        public static string GetModelName() => "GenericDevice";
        public static ulong GetUnixTime() => (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public static bool WindowFullscreen { get; set; }

        /// <summary>There is no browser: the link is printed.</summary>
        public static Error ShellOpen(string uri) { Console.WriteLine("OS.ShellOpen: " + uri); return Error.Ok; }

        public static bool RequestPermissions() => true;
        public static string[] GetGrantedPermissions() => new string[0];

        public static string GetSystemDir(SystemDir dir)
        {
            // Every SystemDir here is a subfolder of the user data folder, named after the enum
            // value, whereas Godot on X11 returns the user's real desktop folders.
            string path = Path.Combine(UserDir.Root, dir.ToString());
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
    }
}
