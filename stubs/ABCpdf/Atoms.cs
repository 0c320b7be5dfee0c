// Stand-in for ABCpdf12 (paid, can't be had): the PDF atoms (numbers, strings, names, arrays, dictionaries, references).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using WebSupergoo.ABCpdf12.Objects;

namespace WebSupergoo.ABCpdf12.Atoms
{
    public abstract class Atom
    {
        public virtual Atom GetItem(string sKey) => null;
        public abstract void Write(StringBuilder sb);
        public override string ToString() { var sb = new StringBuilder(); Write(sb); return sb.ToString(); }

        /// <summary>Parses one atom from PDF syntax at lPos (moves lPos past it).</summary>
        public static Atom Parse(string s, ref int lPos)
        {
            SkipWhite(s, ref lPos);
            if (lPos >= s.Length) return null;
            char c = s[lPos];
            if (c == '<' && lPos + 1 < s.Length && s[lPos + 1] == '<')
            {
                lPos += 2; var d = new DictAtom();
                while (true)
                {
                    SkipWhite(s, ref lPos);
                    if (lPos >= s.Length) return d;
                    if (s[lPos] == '>') { lPos += 2; return d; }
                    var k = (NameAtom)Parse(s, ref lPos);
                    d.Add(k.Text, Parse(s, ref lPos));
                }
            }
            if (c == '[')
            {
                lPos++; var a = new ArrayAtom();
                while (true)
                {
                    SkipWhite(s, ref lPos);
                    if (lPos >= s.Length || s[lPos] == ']') { lPos++; return a; }
                    a.Add(Parse(s, ref lPos));
                }
            }
            if (c == '/')
            {
                int l = ++lPos; while (lPos < s.Length && !IsDelim(s[lPos])) lPos++;
                return new NameAtom(s.Substring(l, lPos - l));
            }
            if (c == '(')
            {
                var sb = new StringBuilder(); int lDepth = 0; lPos++;
                for (; lPos < s.Length; lPos++)
                {
                    char x = s[lPos];
                    if (x == '\\' && lPos + 1 < s.Length)
                    {
                        char y = s[++lPos];
                        sb.Append(y == 'n' ? '\n' : y == 'r' ? '\r' : y == 't' ? '\t' : y);
                    }
                    else if (x == '(') { lDepth++; sb.Append(x); }
                    else if (x == ')') { if (lDepth-- == 0) { lPos++; break; } sb.Append(x); }
                    else sb.Append(x);
                }
                return new StringAtom(sb.ToString());
            }
            if (c == '<')
            {
                int lEnd = s.IndexOf('>', lPos); string sHex = s.Substring(lPos + 1, lEnd - lPos - 1).Replace(" ", ""); lPos = lEnd + 1;
                var sb = new StringBuilder();
                for (int i = 0; i + 1 < sHex.Length; i += 2) sb.Append((char)Convert.ToByte(sHex.Substring(i, 2), 16));
                return new StringAtom(sb.ToString());
            }
            int lStart = lPos; while (lPos < s.Length && !IsDelim(s[lPos])) lPos++;
            string sTok = s.Substring(lStart, lPos - lStart);
            if (double.TryParse(sTok, NumberStyles.Float, CultureInfo.InvariantCulture, out double d1))
            {
                // "n g R" is a reference
                int lSave = lPos; SkipWhite(s, ref lPos); int l2 = lPos; while (lPos < s.Length && char.IsDigit(s[lPos])) lPos++;
                if (lPos > l2) { SkipWhite(s, ref lPos); if (lPos < s.Length && s[lPos] == 'R' && (lPos + 1 == s.Length || IsDelim(s[lPos + 1]))) { lPos++; return new RefAtom((int)d1); } }
                lPos = lSave; return new NumAtom(d1);
            }
            return new LitAtom(sTok);
        }

        public static Atom FromString(string s) { int l = 0; return Parse(s ?? "", ref l); }
        internal static void SkipWhite(string s, ref int l) { while (l < s.Length && (char.IsWhiteSpace(s[l]) || s[l] == '%')) { if (s[l] == '%') while (l < s.Length && s[l] != '\n') l++; else l++; } }
        private static bool IsDelim(char c) => char.IsWhiteSpace(c) || "()<>[]{}/%".IndexOf(c) >= 0;
    }

    public class NumAtom : Atom
    {
        public double Real; public NumAtom(double d) { Real = d; }
        public override void Write(StringBuilder sb) => sb.Append(Real.ToString("0.####", CultureInfo.InvariantCulture));
    }

    public class StringAtom : Atom
    {
        public string Text; public StringAtom(string s) { Text = s; }
        public override void Write(StringBuilder sb) => sb.Append('(').Append(Text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", "\\r")).Append(')');
    }

    public class NameAtom : Atom
    {
        public string Text; public NameAtom(string s) { Text = s.TrimStart('/').Replace("/", "#2F").Replace(" ", "#20"); }
        public override void Write(StringBuilder sb) => sb.Append('/').Append(Text);
    }

    /// <summary>Keywords true, false, null.</summary>
    public class LitAtom : Atom
    {
        public string Text; public LitAtom(string s) { Text = s; }
        public override void Write(StringBuilder sb) => sb.Append(Text);
    }

    public class RefAtom : Atom
    {
        public int ID; public RefAtom(int lID) { ID = lID; }
        public RefAtom(IndirectObject o) { ID = o.ID; }
        public override void Write(StringBuilder sb) => sb.Append(ID).Append(" 0 R");
    }

    public class ArrayAtom : Atom
    {
        public List<Atom> Items = new List<Atom>();
        public void Add(Atom o) => Items.Add(o);
        public override void Write(StringBuilder sb) { sb.Append('['); for (int i = 0; i < Items.Count; i++) { if (i > 0) sb.Append(' '); Items[i].Write(sb); } sb.Append(']'); }
    }

    public class DictAtom : Atom
    {
        public List<KeyValuePair<string, Atom>> Items = new List<KeyValuePair<string, Atom>>();
        public void Add(string sKey, Atom o) { Remove(sKey); Items.Add(new KeyValuePair<string, Atom>(sKey.TrimStart('/'), o)); }
        public void Remove(string sKey) => Items.RemoveAll(x => x.Key == sKey.TrimStart('/'));
        public override Atom GetItem(string sKey) { foreach (var x in Items) if (x.Key == sKey.TrimStart('/')) return x.Value; return null; }
        public override void Write(StringBuilder sb) { sb.Append("<<"); foreach (var x in Items) { sb.Append('/').Append(x.Key).Append(' '); x.Value.Write(sb); sb.Append(' '); } sb.Append(">>"); }
    }
}
