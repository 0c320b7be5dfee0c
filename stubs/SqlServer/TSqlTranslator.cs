// Stand-in for SQL Server, which can't run here: the parts' T-SQL is rewritten for the local PostgreSQL before it runs;
// functions.sql adds the T-SQL built-ins (ISNULL, GETDATE, LEN, string `+`, …) that PostgreSQL can hold as functions.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace dorrador.Stubs.SqlServer
{
    /// <summary>Rewrites T-SQL into PostgreSQL; string literals, quoted names and comments stay intact.</summary>
    public static class TSqlTranslator
    {
        static readonly Regex moToken = new Regex(@"\s+|--[^\n]*|/\*.*?\*/|[Nn]?'(?:[^']|'')*'|\[[^\]]*\]|""(?:[^""]|"""")*""|[\p{L}_@#][\w@#$]*|\d+(?:\.\d*)?(?:[eE][-+]?\d+)?|<>|!=|<=|>=|.", RegexOptions.Singleline | RegexOptions.Compiled);
        const string msNoAlias = " ON WHERE INNER LEFT RIGHT FULL CROSS JOIN OUTER GROUP ORDER WITH SET ";
        const string msCalls = " CAST CONVERT DATEADD DATEDIFF DATEPART IIF ";
        /// <summary>
        /// Hints in WITH (…) or (NOLOCK) are dropped, so locking hints such as UPDLOCK, HOLDLOCK or
        /// READPAST have no effect, where SQL Server would lock or skip rows by them.
        /// </summary>
        const string msHints = " NOLOCK UPDLOCK ROWLOCK READPAST HOLDLOCK READUNCOMMITTED NOWAIT TABLOCK TABLOCKX PAGLOCK XLOCK INDEX ";

        /// <summary>T-SQL command text → PostgreSQL command text.</summary>
        public static string gsTranslate(string sTSql)
        {
            if (string.IsNullOrEmpty(sTSql)) return sTSql;
            var o = new Tokens(sTSql);
            o.Mark();
            return o.Emit(0, o.n);
        }

        /// <summary>Token list with the edits decided in <see cref="Mark"/> and applied in <see cref="Emit"/>.</summary>
        sealed class Tokens
        {
            public readonly int n;
            readonly string[] msTok, msPre, msRep;
            readonly int[] mlJmp;
            readonly Dictionary<int, int[]> moMoves = new Dictionary<int, int[]>();

            public Tokens(string s)
            {
                var l = new List<string>();
                foreach (Match m in moToken.Matches(s)) l.Add(m.Value);
                msTok = l.ToArray(); n = msTok.Length;
                msPre = new string[n + 1]; msRep = new string[n + 1]; mlJmp = new int[n + 1];
            }

            bool Ws(int i) => char.IsWhiteSpace(msTok[i][0]) || msTok[i].StartsWith("--") || msTok[i].StartsWith("/*");
            bool Is(int i, string s) => i >= 0 && i < n && string.Equals(msTok[i], s, StringComparison.OrdinalIgnoreCase);
            bool Hint(int i) => i < n && msHints.Contains(" " + msTok[i].ToUpperInvariant() + " ");
            int Nx(int i) { do i++; while (i < n && Ws(i)); return Math.Min(i, n); }
            int Close(int i) { for (int d = 0; i < n; i++) if (msTok[i] == "(") d++; else if (msTok[i] == ")" && --d == 0) break; return i; }
            string Raw(int a, int b) => string.Join("", msTok, a, Math.Max(0, Math.Min(b, n) - a)).Trim();
            void Drop(int a, int b) => mlJmp[a] = Math.Max(mlJmp[a], b + 1);
            void Pre(int i, string s) => msPre[i] += s;
            /// <summary>
            /// COLLATE clauses are dropped, so a named collation changes nothing else; its name is
            /// read only to keep LIKE case-sensitive after a _CS_ collation.
            /// </summary>
            bool Cs(int i) => i >= 0 && i < n && msTok[i].ToUpperInvariant().Contains("_CS_");

            /// <summary>Decides the token edits: hints, TOP, [names], N'', COLLATE, dbo., LIKE (case-insensitive as SQL Server's default
            /// collation unless a _CS_ collation is named), FOR XML PATH, IF EXISTS … BEGIN … END, UPDATE/DELETE … FROM, `=@p`.</summary>
            public void Mark()
            {
                int p = -1;
                for (int i = Ws(0) ? Nx(0) : 0; i < n; p = i, i = Nx(i))
                {
                    string s = msTok[i], u = s.ToUpperInvariant();
                    if (u == "INSERT" && !Is(Nx(i), "INTO")) Pre(Nx(i), "INTO "); // T-SQL allows INSERT without INTO
                    if (u == "INSERT") MarkInsert(i);
                    if (s[0] == '[' && s.Length > 1)
                    {
                        // Bracketed names and AS 'alias' names are lowercased and double-quoted,
                        // so result columns named this way come back in lower case, where SQL
                        // Server keeps the written case.
                        string sName = s.Substring(1, s.Length - 2).ToLowerInvariant();
                        if (sName == "dbo" && Is(Nx(i), ".") && !Is(p, ".")) Drop(i, Nx(i));
                        else msRep[i] = "\"" + sName.Replace("\"", "\"\"") + "\"";
                    }
                    else if (u.StartsWith("N'")) msRep[i] = s.Substring(1);
                    else if (s[0] == '\'' && Is(p, "AS")) msRep[i] = "\"" + s.Substring(1, s.Length - 2).Replace("''", "'").ToLowerInvariant() + "\""; // AS 'alias'

                    else if (u == "WITH" && Is(Nx(i), "(") && Hint(Nx(Nx(i)))) Drop(i, Close(Nx(i)));
                    else if (s == "(" && Is(Nx(i), "NOLOCK")) Drop(i, Close(i));
                    else if (u == "COLLATE") Drop(i, Nx(i));
                    else if (u == "DBO" && Is(Nx(i), ".") && !Is(p, ".")) Drop(i, Nx(i));
                    else if (u == "LIKE" && !Cs(p) && !(Is(Nx(Nx(i)), "COLLATE") && Cs(Nx(Nx(Nx(i)))))) msRep[i] = "ILIKE";
                    else if (u == "SELECT") MarkSelect(i);
                    else if (u == "IF") MarkIf(i);
                    else if (u == "UPDATE" || u == "DELETE") MarkDml(i, u == "DELETE");
                    else if (s[0] == '@' && i > 0 && "=<>!+-*/%&|".IndexOf(msTok[i - 1][msTok[i - 1].Length - 1]) >= 0) Pre(i, " ");
                }
            }

            /// <summary>Tokens on the level of token i to the end of its statement; the last is the closing ')', ';' or n.</summary>
            List<int> Level(int i)
            {
                var l = new List<int>();
                for (i = Nx(i); i < n && msTok[i] != ")" && msTok[i] != ";"; i = Nx(msTok[i] == "(" ? Close(i) : i)) l.Add(i);
                l.Add(i);
                return l;
            }
            static int At(List<int> l, Func<int, bool> f) { foreach (int x in l) if (f(x)) return x; return -1; }

            /// <summary>SELECT [DISTINCT] TOP n → … LIMIT n; (SELECT x … FOR XML PATH('')) → (SELECT string_agg(x, '') FROM (…) q).</summary>
            void MarkSelect(int i)
            {
                var l = Level(i);
                int j = Nx(i), k = l[l.Count - 1], lFrom = At(l, x => Is(x, "FROM")), lXml = At(l, x => Is(x, "FOR") && Is(Nx(x), "XML"));
                if (Is(j, "ALL") || Is(j, "DISTINCT")) j = Nx(j);
                if (Is(j, "TOP"))
                {
                    int e = Is(Nx(j), "(") ? Close(Nx(j)) : Nx(j);
                    Pre(k, " LIMIT " + Raw(Nx(j), e + 1));
                    Drop(j, e);
                }
                if (lXml < 0 || lFrom < 0) return;
                // string_agg joins the values as plain text, without the XML escaping that FOR XML
                // PATH('') applies in SQL Server to characters such as & and <.
                msPre[i] = "SELECT string_agg(CAST(x AS text), '') FROM (" + msPre[i];
                Pre(lFrom, "AS x ");
                Drop(lXml, Close(Nx(Nx(Nx(lXml)))));
                Pre(k, ") q");
            }

            /// <summary>INSERT [INTO] t (t.a, t.b) … → … (a, b): PostgreSQL takes no qualified names in the column list.</summary>
            void MarkInsert(int i)
            {
                int c = Nx(Is(Nx(i), "INTO") ? Nx(Nx(i)) : Nx(i));
                if (!Is(c, "(")) return;
                for (int k = Nx(c), e = Close(c); k < e; k = Nx(k))
                    if (Is(Nx(k), ".")) { Drop(k, Nx(k)); k = Nx(k); }
            }

            /// <summary>UPDATE x SET … FROM … / DELETE x FROM …, x being a table or alias of that FROM → … WHERE ctid IN (SELECT x.ctid FROM …).</summary>
            void MarkDml(int i, bool bDelete)
            {
                var l = Level(i);
                int j = Nx(i), lFrom = At(l, x => x > j && Is(x, "FROM")), e = l[l.Count - 1];
                if (Is(j, "FROM") || lFrom < 0 || bDelete && Nx(j) != lFrom) return;
                for (int q = l.IndexOf(lFrom) + 1; q < l.Count - 1; q++)
                {
                    if (!Is(l[q - 1], "FROM") && !Is(l[q - 1], "JOIN") && !Is(l[q - 1], ",")) continue;
                    int a = Is(l[q + 1], "AS") ? l[q + 2] : l[q + 1];
                    string sTable = msTok[l[q]], sRef = a < n && char.IsLetter(msTok[a][0]) && !msNoAlias.Contains(" " + msTok[a].ToUpperInvariant() + " ") ? msTok[a] : sTable;
                    if (!Is(j, sTable) && !Is(j, sRef)) continue;
                    msRep[j] = bDelete ? "FROM " + sTable + " WHERE ctid IN (SELECT " + sRef + ".ctid" : sTable;
                    if (!bDelete) msRep[lFrom] = " WHERE ctid IN (SELECT " + sRef + ".ctid FROM";
                    Pre(e, ")");
                    return;
                }
            }

            /// <summary>IF [NOT] EXISTS (q) BEGIN INSERT INTO t (…) VALUES (…) END → INSERT INTO t (…) SELECT … WHERE [NOT] EXISTS (q);
            /// IF [NOT] EXISTS (q) SELECT a ELSE SELECT b → SELECT CASE WHEN [NOT] EXISTS (q) THEN a ELSE b END.</summary>
            void MarkIf(int i)
            {
                int j = Nx(i), k = Is(j, "NOT") ? Nx(j) : j;
                if (!Is(k, "EXISTS") || !Is(Nx(k), "(")) return;
                int c = Close(Nx(k)), b = Nx(c), lValues = -1, e;
                if (Is(b, "SELECT"))
                {
                    int lElse = At(Level(b), x => Is(x, "ELSE"));
                    if (lElse < 0 || !Is(Nx(lElse), "SELECT")) return;
                    var l = Level(Nx(lElse));
                    msRep[i] = "SELECT CASE WHEN";
                    msRep[b] = "THEN";
                    msRep[Nx(lElse)] = "";
                    Pre(l[l.Count - 1], " END");
                    return;
                }
                if (!Is(b, "BEGIN")) return;
                for (e = Nx(b); e < n && !Is(e, "END"); e = Is(e, "(") ? Nx(Close(e)) : Nx(e))
                    if (Is(e, "VALUES")) lValues = e;
                if (e == n || lValues < 0 || !Is(Nx(lValues), "(")) return;
                Drop(i, b);
                msRep[lValues] = "SELECT";
                msRep[Nx(lValues)] = msRep[Close(Nx(lValues))] = "";
                msRep[e] = "";
                moMoves[e] = new[] { j, c + 1 };
            }

            /// <summary>Writes tokens a..b-1 with their edits; CAST/CONVERT, DATEADD/DATEDIFF/DATEPART and IIF are rewritten here.</summary>
            public string Emit(int a, int b)
            {
                var o = new StringBuilder();
                for (int i = a; i < b;)
                {
                    o.Append(msPre[i]);
                    if (mlJmp[i] > 0) { i = mlJmp[i]; continue; }
                    if (moMoves.TryGetValue(i, out int[] r)) o.Append(" WHERE ").Append(Emit(r[0], r[1]));
                    string u = msTok[i].ToUpperInvariant();
                    int k = Nx(i);
                    int c = msRep[i] == null && Is(k, "(") && msCalls.Contains(" " + u + " ") ? Close(k) : n;
                    string sCall = c < n ? Call(u, k, c) : null;
                    if (sCall != null) { o.Append(sCall); i = c + 1; continue; }
                    o.Append(msRep[i] ?? msTok[i]);
                    i++;
                }
                if (b == n) o.Append(msPre[n]);
                return o.ToString();
            }

            string Call(string u, int k, int c)
            {
                var l = new List<int> { k };
                int lAs = -1;
                for (int i = Nx(k), d = 0; i < c; i = Nx(i))
                    if (msTok[i] == "(") d++;
                    else if (msTok[i] == ")") d--;
                    else if (d == 0 && msTok[i] == ",") l.Add(i);
                    else if (d == 0 && Is(i, "AS")) lAs = i;
                l.Add(c);
                Func<int, string> A = x => (Emit(l[x] + 1, l[x + 1]) + msPre[l[x + 1]]).Trim();
                switch (u)
                {
                    case "CAST": return lAs < 0 ? null : "CAST(" + Emit(k + 1, lAs) + " AS " + Ty(Raw(lAs + 1, c)) + ")";
                    case "IIF": return l.Count != 4 ? null : "(CASE WHEN " + A(0) + " THEN " + A(1) + " ELSE " + A(2) + " END)";
                    case "CONVERT":
                        if (l.Count < 3) return null;
                        string sType = Ty(Raw(k + 1, l[1])), sFmt = l.Count > 3 ? Fmt(Raw(l[2] + 1, c)) : null;
                        return sFmt != null && (sType == "text" || sType.StartsWith("varchar")) ? "to_char(" + A(1) + ", '" + sFmt + "')" : "CAST(" + A(1) + " AS " + sType + ")";
                }
                var o = new StringBuilder(u.ToLowerInvariant() + "('" + Part(Raw(k + 1, l[1])) + "'");
                for (int x = 1; x < l.Count - 1; x++) o.Append(", ").Append(A(x));
                return o.Append(")").ToString();
            }
        }

        /// <summary>T-SQL type name → PostgreSQL type (bit as int, money as numeric(19,4)).</summary>
        static string Ty(string s)
        {
            s = Regex.Replace(s.ToLowerInvariant(), @"\s+", "");
            var m = Regex.Match(s, @"^(\w+)(?:\((.*)\))?$");
            string sArg = m.Groups[2].Value;
            switch (m.Groups[1].Value)
            {
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text": case "sysname":
                    return sArg == "" || sArg == "max" ? "text" : "varchar(" + sArg + ")";
                // smalldatetime keeps its seconds here, while SQL Server rounds it to the minute.
                case "datetime": case "datetime2": case "smalldatetime": return "timestamp";
                case "datetimeoffset": return "timestamptz";
                // int takes any integer, while SQL Server's bit holds only 0, 1 or NULL.
                case "bit": return "int";
                case "tinyint": return "smallint";
                case "money": return "numeric(19,4)";
                case "smallmoney": return "numeric(10,4)";
                case "float": return "float8";
                case "uniqueidentifier": return "uuid";
                case "image": case "varbinary": case "binary": return "bytea";
                default: return s;
            }
        }

        /// <summary>CONVERT style code → to_char format (null: plain CAST).</summary>
        static string Fmt(string sStyle)
        {
            switch (sStyle)
            {
                case "8": case "108": return "HH24:MI:SS";
                case "112": return "YYYYMMDD";
                case "104": return "DD.MM.YYYY";
                case "103": return "DD/MM/YYYY";
                case "23": return "YYYY-MM-DD";
                case "20": case "120": return "YYYY-MM-DD HH24:MI:SS";
                // Any other style gives a plain CAST, so the text takes PostgreSQL's own format
                // rather than the one that style sets in SQL Server.
                default: return null;
            }
        }

        /// <summary>DATEADD/DATEDIFF/DATEPART part name or abbreviation → the name functions.sql expects.</summary>
        static string Part(string s)
        {
            switch (s.ToLowerInvariant())
            {
                case "yy": case "yyyy": return "year";
                case "qq": case "q": return "quarter";
                case "mm": case "m": return "month";
                case "dy": case "y": return "dayofyear";
                case "dd": case "d": return "day";
                case "wk": case "ww": return "week";
                case "dw": case "w": return "weekday";
                case "hh": return "hour";
                case "mi": case "n": return "minute";
                case "ss": case "s": return "second";
                case "ms": return "millisecond";
                default: return s.ToLowerInvariant();
            }
        }
    }
}
