// Replacement for SQL Server so the project runs here (PostgreSQL behind a TDS front):
// T-SQL to PostgreSQL, only the rewrites the project's SQL needs.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer;

/// <summary>Splits a T-SQL batch into statements and rewrites them for PostgreSQL.</summary>
public static class SqlRewriter
{
    // Blanks, comments, 'strings', [names], "names", words, characters: literals stay whole.
    private static readonly Regex _Token = new Regex(@"\s+|--[^\n]*|/\*.*?(\*/|\z)|[Nn]?'(''|[^'])*'?|\[(]]|[^\]])*]?|""(""""|[^""])*""?|[\w@#$]+|.", RegexOptions.Singleline);

    // T-SQL needs no ; between statements.
    private static readonly HashSet<string> _Starts = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "USE", "TRUNCATE" };

    // After these a keyword stays in the statement (ON DELETE, UNION ALL SELECT).
    private static readonly HashSet<string> _Joins = new HashSet<string> { "ON", "UNION", "ALL", "EXCEPT", "INTERSECT", "FOR", "(" };

    /// <summary>
    /// Rewrites <paramref name="pSql"/> run in <paramref name="pDb"/>: per statement the SQL, TDS
    /// current-command and USE's database. <paramref name="pSchemas"/> learns the created schemas.
    /// </summary>
    public static List<(string Sql, byte Cmd, string Use)> Rewrite(string pSql, string pDb, HashSet<string> pSchemas)
    {
        List<(string, byte, string)> lResult = new List<(string, byte, string)>();
        string lDb = pDb.ToLowerInvariant();
        foreach (List<string> lTokens in Split(_Token.Matches(pSql).Select(m => m.Value)))
        {
            List<string> s = lTokens.FindAll(IsSig);
            string lFirst = s[0].ToUpperInvariant(), lSecond = s.Count > 2 ? s[1].ToUpperInvariant() : "";
            if (lFirst == "USE" && s.Count > 1)
            {
                // Later statements resolve names in the new database.
                lResult.Add((null, 0, Unquote(s[1])));
                lDb = Lower(s[1]);
            }
            else if (lFirst == "CREATE" && lSecond is "DATABASE" or "SCHEMA")
            {
                string lName = lSecond == "DATABASE" ? Lower(s[2]) + ".dbo" : lDb + "." + Lower(s[2]);
                pSchemas.Add(lName);
                lResult.Add(("CREATE SCHEMA " + Quote(lName), 0, null));
            }
            else
            {
                lResult.Add((Names(lTokens, lDb, pSchemas), lFirst switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 }, null));
            }
        }
        return lResult;
    }

    /// <summary>Quotes a PostgreSQL identifier.</summary>
    public static string Quote(string pName)
    {
        return "\"" + pName.Replace("\"", "\"\"") + "\"";
    }

    private static bool IsSig(string pToken)
    {
        return !char.IsWhiteSpace(pToken[0]) && !pToken.StartsWith("--") && !pToken.StartsWith("/*");
    }

    private static bool IsName(string pToken)
    {
        return char.IsLetter(pToken[0]) || pToken[0] is '_' or '#' or '[' or '"';
    }

    // Splits on ; and on starting keywords outside brackets.
    private static List<List<string>> Split(IEnumerable<string> pTokens)
    {
        List<List<string>> lAll = new List<List<string>>();
        List<string> lCur = new List<string>();
        string lFirst = null, lPrev = null;
        bool lBody = false;
        int lDepth = 0;
        foreach (string lToken in pTokens)
        {
            if (IsSig(lToken))
            {
                string u = lToken.ToUpperInvariant();
                // INSERT takes one VALUES or SELECT; a later SELECT starts anew.
                bool lNew = lDepth == 0 && lFirst != null && _Starts.Contains(u) && lFirst != "WITH" && !_Joins.Contains(lPrev)
                    && !(u == "SELECT" && (lPrev == "AS" || (lFirst == "INSERT" && !lBody))) && !(u == "DROP" && lFirst == "ALTER");
                if (lNew || (lDepth == 0 && u == ";"))
                {
                    if (lFirst != null) lAll.Add(lCur);
                    lCur = new List<string>();
                    lFirst = null;
                    lBody = false;
                    if (u == ";") continue;
                }
                lDepth += u == "(" ? 1 : u == ")" && lDepth > 0 ? -1 : 0;
                lFirst ??= u;
                lBody |= lDepth == 0 && u is "VALUES" or "SELECT";
                lPrev = u;
            }
            lCur.Add(lToken);
        }
        if (lFirst != null) lAll.Add(lCur);
        return lAll;
    }

    // Names (D.S.T, D..T, S.T of the current database, [x]) and T-SQL-only words.
    private static string Names(List<string> t, string pDb, HashSet<string> pSchemas)
    {
        StringBuilder lOut = new StringBuilder();
        for (int i = 0; i < t.Count; i++)
        {
            if (!IsName(t[i]) || (i > 0 && t[i - 1] == "."))
            {
                lOut.Append(t[i]);
                continue;
            }
            // The chain of names joined by dots; D..T has an empty part.
            List<string> lParts = new List<string> { t[i] };
            int j = i;
            while (At(t, j + 1, ".") && j + 2 < t.Count && (t[j + 2] == "." || IsName(t[j + 2])))
            {
                lParts.Add(t[j + 2] == "." ? "" : t[j + 2]);
                j += t[j + 2] == "." ? 1 : 2;
            }
            int lRest = 0;
            if (lParts.Count >= 3)
            {
                lOut.Append(Quote(Lower(lParts[0]) + "." + (lParts[1] == "" ? "dbo" : Lower(lParts[1]))) + ".");
                lRest = 2;
            }
            else if (lParts.Count == 2 && pSchemas.Contains(pDb + "." + Lower(lParts[0])))
            {
                lOut.Append(Quote(pDb + "." + Lower(lParts[0])) + ".");
                lRest = 1;
            }
            else if (lParts.Count == 1)
            {
                lOut.Append(Word(t, ref j));
                lRest = 1;
            }
            lOut.Append(string.Join(".", lParts.Skip(lRest).Select(Part)));
            i = j;
        }
        return lOut.ToString();
    }

    private static bool At(List<string> pTokens, int pPos, string pText)
    {
        return pPos >= 0 && pPos < pTokens.Count && pTokens[pPos] == pText;
    }

    // A lone word: ISNULL and the schema scripts' types.
    private static string Word(List<string> t, ref int i)
    {
        string u = t[i].ToUpperInvariant();
        int n = Next(t, i);
        bool lCall = At(t, n, "(");
        if (u == "NVARCHAR" && lCall && Next(t, n) > 0 && t[Next(t, n)].ToUpperInvariant() == "MAX")
        {
            i = Next(t, Next(t, n));
            return "text";
        }
        if (u == "IDENTITY" && lCall)
        {
            i = t.IndexOf(")", n);
            i = i < 0 ? t.Count - 1 : i;
            return "generated by default as identity";
        }
        return u == "ISNULL" && lCall ? "COALESCE" : u switch { "DATETIME" => "timestamp", "BIT" => "boolean", "NVARCHAR" => "varchar", _ => Part(t[i]) };
    }

    private static int Next(List<string> t, int i)
    {
        do i++; while (i < t.Count && !IsSig(t[i]));
        return i < t.Count ? i : -1;
    }

    // [x] and "x" become "x" in lower case (SQL Server names ignore case).
    private static string Part(string pPart)
    {
        return pPart.StartsWith("[") || pPart.StartsWith("\"") ? Quote(Lower(pPart)) : pPart;
    }

    private static string Lower(string pPart)
    {
        return Unquote(pPart).ToLowerInvariant();
    }

    private static string Unquote(string pPart)
    {
        if (pPart.Length >= 2 && pPart[0] == '[') return pPart[1..^1].Replace("]]", "]");
        return pPart.Length >= 2 && pPart[0] == '"' ? pPart[1..^1].Replace("\"\"", "\"") : pPart;
    }
}
