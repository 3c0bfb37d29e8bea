// Replacement for SQL Server so the project runs here (PostgreSQL behind a TDS front):
// command line, server loop, sqlcmd-like script mode, and the session that runs statements on
// PostgreSQL, whose one database holds every SQL Server database: D's schema S is schema "d.s".
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer;

/// <summary>One answer: a result set, a non-query's count (Cmd: TDS current-command), a USE (Db) or an error.</summary>
public sealed class Result
{
    internal string[] Names;
    internal Type[] Types;
    internal int[] Scales;
    internal List<object[]> Rows;
    internal byte Cmd;
    internal long Count;
    internal string Db;
    internal int Number;
    internal string Error;
}

/// <summary>A client's PostgreSQL connection and its current database.</summary>
public sealed class Session : IDisposable
{
    private readonly string mPg;
    private readonly string mLoginDb;
    private NpgsqlConnection mConn;
    private string mDb;

    /// <summary>Opens a PostgreSQL connection; <paramref name="pDb"/> is the current database.</summary>
    public Session(string pPg, string pDb)
    {
        mPg = pPg;
        mLoginDb = pDb;
        Use(pDb);
    }

    /// <summary>Back to the login's database (RESETCONNECTION of a pooled reopen).</summary>
    public void Reset()
    {
        Use(mLoginDb);
    }

    private void Use(string pDb)
    {
        if (mConn?.State != ConnectionState.Open)
        {
            // A broken connection is replaced so the client can go on.
            mConn?.Dispose();
            mConn = new NpgsqlConnection(mPg);
            mConn.Open();
        }
        mDb = pDb;
        new NpgsqlCommand("SET search_path TO " + SqlRewriter.Quote(pDb.ToLowerInvariant() + ".dbo"), mConn).ExecuteNonQuery();
    }

    /// <summary>Runs a T-SQL batch; the first error ends it as the last result.</summary>
    public List<Result> Execute(string pSql, List<NpgsqlParameter> pParams)
    {
        List<Result> lResults = new List<Result>();
        try
        {
            if (mConn.State != ConnectionState.Open) Use(mDb);
            HashSet<string> lSchemas = new HashSet<string>();
            using (NpgsqlDataReader lReader = new NpgsqlCommand("SELECT nspname FROM pg_namespace", mConn).ExecuteReader())
            {
                while (lReader.Read()) lSchemas.Add(lReader.GetString(0));
            }
            foreach ((string lSql, byte lCmd, string lUse) in SqlRewriter.Rewrite(pSql, mDb, lSchemas))
            {
                if (lUse == null)
                {
                    try
                    {
                        lResults.Add(Run(lSql, lCmd, pParams, false));
                    }
                    catch (PostgresException e) when (e.SqlState is "42P18" or "42P08")
                    {
                        // PostgreSQL could not type a string parameter (@p IS NULL): again as text.
                        lResults.Add(Run(lSql, lCmd, pParams, true));
                    }
                    continue;
                }
                if (!lSchemas.Contains(lUse.ToLowerInvariant() + ".dbo")) throw new Exception("Database '" + lUse + "' does not exist.");
                Use(lUse);
                lResults.Add(new Result { Db = lUse });
            }
        }
        catch (PostgresException e)
        {
            // The numbers the project catches.
            lResults.Add(new Result { Number = e.SqlState == "23503" ? 547 : e.SqlState == "23505" ? 2627 : 50000, Error = e.MessageText });
        }
        catch (Exception e)
        {
            lResults.Add(new Result { Number = 50000, Error = e.Message });
        }
        return lResults;
    }

    // Strings go as "unknown" so PostgreSQL converts them by context, as SQL Server does.
    private Result Run(string pSql, byte pCmd, List<NpgsqlParameter> pParams, bool pText)
    {
        using NpgsqlCommand lCommand = new NpgsqlCommand(pSql, mConn);
        foreach (NpgsqlParameter lParam in pParams ?? new List<NpgsqlParameter>())
        {
            NpgsqlParameter lCopy = lParam.Clone();
            if (pText && lCopy.NpgsqlDbType == NpgsqlDbType.Unknown) lCopy.NpgsqlDbType = NpgsqlDbType.Text;
            lCommand.Parameters.Add(lCopy);
        }
        using NpgsqlDataReader lReader = lCommand.ExecuteReader();
        if (lReader.FieldCount == 0) return new Result { Cmd = pCmd, Count = lReader.RecordsAffected };
        // Buffered: a decimal column's scale, sent before the rows, is its typmod's or the data's.
        int n = lReader.FieldCount;
        Result lResult = new Result { Names = new string[n], Types = new Type[n], Scales = new int[n], Rows = new List<object[]>() };
        for (int i = 0; i < n; i++)
        {
            lResult.Names[i] = lReader.GetName(i);
            lResult.Types[i] = lReader.GetFieldType(i);
            Match lMod = Regex.Match(lReader.GetDataTypeName(i), @"^numeric\(\d+,(\d+)\)");
            if (lMod.Success) lResult.Scales[i] = int.Parse(lMod.Groups[1].Value);
        }
        while (lReader.Read())
        {
            object[] lRow = new object[n];
            lReader.GetValues(lRow);
            for (int i = 0; i < n; i++)
            {
                if (lRow[i] is decimal d) lResult.Scales[i] = Math.Max(lResult.Scales[i], (decimal.GetBits(d)[3] >> 16) & 0xFF);
            }
            lResult.Rows.Add(lRow);
        }
        lResult.Count = lResult.Rows.Count;
        return lResult;
    }

    /// <summary>Closes the PostgreSQL connection.</summary>
    public void Dispose()
    {
        mConn?.Dispose();
    }
}

/// <summary>Server mode (--port N) or script mode (-d DB, -i FILE or -Q TEXT).</summary>
public static class Program
{
    /// <summary>Parses the command line and runs the chosen mode.</summary>
    public static int Main(string[] pArgs)
    {
        Dictionary<string, string> lArgs = new Dictionary<string, string>();
        for (int i = 0; i + 1 < pArgs.Length; i += 2) lArgs[pArgs[i]] = pArgs[i + 1];
        if (!lArgs.TryGetValue("--pg", out string lPg))
        {
            Console.Error.WriteLine("usage: --pg CONN (--port N | -d DB (-i FILE | -Q SQL))");
            return 2;
        }
        try
        {
            // "master" must exist for logins. T-SQL writes BIT values as 1/0, so the int4 -> bool
            // cast becomes implicit (needs a superuser, as in the project's setups).
            using NpgsqlConnection lConn = new NpgsqlConnection(lPg);
            lConn.Open();
            new NpgsqlCommand("CREATE SCHEMA IF NOT EXISTS \"master.dbo\"; UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'int4'::regtype AND casttarget = 'bool'::regtype AND castcontext <> 'i'", lConn).ExecuteNonQuery();
        }
        catch (PostgresException e)
        {
            // Two instances starting at once may race on CREATE SCHEMA.
            Console.Error.WriteLine("setup: " + e.MessageText);
        }
        if (lArgs.TryGetValue("--port", out string lPort))
        {
            TcpListener lListener = new TcpListener(IPAddress.Loopback, int.Parse(lPort));
            lListener.Start();
            Console.WriteLine("listening");
            while (true)
            {
                TcpClient lClient = lListener.AcceptTcpClient();
                lClient.NoDelay = true;
                new Thread(() => new TdsClient(lClient.GetStream(), lPg).Run()) { IsBackground = true }.Start();
            }
        }
        string lText = lArgs.TryGetValue("-i", out string lFile) ? File.ReadAllText(lFile) : lArgs.GetValueOrDefault("-Q", "");
        using Session lSession = new Session(lPg, "master");
        // Like sqlcmd: batches end at lines that hold only GO; the database must exist.
        lText = "USE [" + lArgs.GetValueOrDefault("-d", "master").Replace("]", "]]") + "]\nGO\n" + lText;
        foreach (string lBatch in Regex.Split(lText, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            foreach (Result lResult in lBatch.Trim().Length == 0 ? new List<Result>() : lSession.Execute(lBatch, null))
            {
                if (lResult.Error != null)
                {
                    Console.Error.WriteLine("Msg " + lResult.Number + ": " + lResult.Error);
                    return 1;
                }
                if (lResult.Names != null) Console.WriteLine(string.Join("\t", lResult.Names));
                foreach (object[] lRow in lResult.Rows ?? new List<object[]>()) Console.WriteLine(string.Join("\t", lRow));
                if (lResult.Cmd != 0 || lResult.Names != null) Console.WriteLine("(" + lResult.Count + " rows affected)");
            }
        }
        return 0;
    }
}
