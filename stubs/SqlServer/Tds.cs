// Replacement for SQL Server so the project runs here (PostgreSQL behind a TDS front):
// the TDS 7.4 side that Mono's System.Data.SqlClient talks to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer;

/// <summary>One client connection: answers TDS messages through a <see cref="Session"/>.</summary>
public sealed class TdsClient
{
    private static readonly DateTime _Base = new DateTime(1900, 1, 1);
    private readonly Stream mStream;
    private readonly string mPg;
    private readonly MemoryStream mBuffer = new MemoryStream();
    private readonly BinaryWriter mWriter;
    private Session mSession;
    private long mLastDone = -1;
    private byte[] mMessage;
    private int mPos;

    /// <summary>Serves <paramref name="pStream"/> with PostgreSQL at <paramref name="pPg"/>.</summary>
    public TdsClient(Stream pStream, string pPg)
    {
        mStream = pStream;
        mPg = pPg;
        mWriter = new BinaryWriter(mBuffer);
    }

    /// <summary>Answers messages until the client goes away.</summary>
    public void Run()
    {
        try
        {
            while (true)
            {
                // Packets up to the one with status bit 0x01 (EOM).
                byte lType = 0, lStatus = 0;
                MemoryStream lMsg = new MemoryStream();
                while ((lStatus & 0x01) == 0)
                {
                    byte[] lHead = ReadFully(8);
                    lType = lHead[0];
                    lStatus |= lHead[1];
                    lMsg.Write(ReadFully(((lHead[2] << 8) | lHead[3]) - 8));
                }
                mMessage = lMsg.ToArray();
                mPos = 0;
                // Only the current database goes back to the login's one here, while a reset in
                // SQL Server also drops temporary tables and restores SET options.
                if ((lStatus & 0x18) != 0) mSession?.Reset();
                switch (lType)
                {
                    case 18:
                        // PRELOGIN: VERSION, ENCRYPTION NOT_SUP (else TLS starts), INSTOPT, THREADID, MARS.
                        mWriter.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 7, 0xD0, 0, 0, 2, 0, 0 });
                        break;
                    case 16: Login(); break;
                    case 1: Answer(mSession.Execute(Encoding.Unicode.GetString(mMessage, Int(0), mMessage.Length - Int(0)), null), 0xFD); break;
                    case 3: Rpc(); break;
                    // An attention request gets its acknowledging DONE at once and nothing is
                    // cancelled. Each request has already been answered in full before the next
                    // message is read, whereas SQL Server stops a request that is still running.
                    case 6: Done(0xFD, 0x20, 0, 0); break;
                    // Bulk load and transaction manager requests end here with error 50000,
                    // whereas SQL Server serves them.
                    default: Fail(0xFD, 50000, "Request type " + lType + " is not supported."); break;
                }
                Send();
            }
        }
        catch (Exception)
        {
            // Client gone or unreadable: end this connection, not the whole server.
        }
        finally
        {
            mSession?.Dispose();
            mStream.Dispose();
        }
    }

    private byte[] ReadFully(int pCount)
    {
        byte[] lData = new byte[pCount];
        mStream.ReadExactly(lData);
        return lData;
    }

    // Packets of at most 4096 bytes, which every client accepts.
    private void Send()
    {
        mWriter.Flush();
        byte[] lData = mBuffer.ToArray();
        mBuffer.SetLength(0);
        mLastDone = -1;
        byte lId = 1;
        for (int lOffset = 0, n = 0; lOffset < lData.Length; lOffset += n)
        {
            n = Math.Min(4088, lData.Length - lOffset);
            bool lLast = lOffset + n == lData.Length;
            mStream.Write(new byte[] { 4, (byte)(lLast ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, lId++, 0 });
            mStream.Write(lData, lOffset, n);
        }
    }

    private void Login()
    {
        // LOGIN7: the database name's offset and length sit at 68 and 70.
        string lDb = Encoding.Unicode.GetString(mMessage, BitConverter.ToUInt16(mMessage, 68), BitConverter.ToUInt16(mMessage, 70) * 2);
        lDb = lDb.Length == 0 ? "master" : lDb;
        mSession = new Session(mPg, lDb);
        EnvChange(lDb);
        // The collation ENVCHANGE is mandatory: without it string parameters break.
        Token(0xE3);
        mWriter.Write(new byte[] { 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
        Token(0xAD);
        mWriter.Write(new byte[] { 28, 0, 1, 0x74, 0, 0, 4 });
        BVar("SqlServer");
        mWriter.Write(new byte[] { 16, 0, 7, 0xD0 });
        Done(0xFD, 0, 0, 0);
    }

    // RPCs (separated by 0xFF) of sp_executesql (ProcID 10): statement, declarations, values.
    private void Rpc()
    {
        mPos = Int(0);
        while (mPos < mMessage.Length)
        {
            int lNameLength = U16();
            bool lExecuteSql = lNameLength == 0xFFFF ? U16() == 10 : Str(lNameLength).ToLowerInvariant().EndsWith("sp_executesql");
            mPos += 2;
            List<object> lValues = new List<object>();
            List<NpgsqlParameter> lParams = new List<NpgsqlParameter>();
            // Any procedure other than sp_executesql gets error 50000 here, whereas SQL Server
            // runs any stored procedure called by name or by ProcID.
            string lError = lExecuteSql ? null : "Only sp_executesql is supported.";
            while (mPos < mMessage.Length && mMessage[mPos] < 0xFE)
            {
                string lName = Str(mMessage[mPos++]);
                mPos++;
                object lValue = Value(out NpgsqlDbType lType);
                if (lType == NpgsqlDbType.Unknown && lValue is int lCode)
                {
                    // The rest can't be parsed.
                    lError = "Parameter type 0x" + lCode.ToString("X2") + " is not supported.";
                    mPos = mMessage.Length;
                }
                if (lValues.Count >= 2) lParams.Add(new NpgsqlParameter(lName, lType) { Value = lValue ?? DBNull.Value });
                lValues.Add(lValue);
            }
            mPos++;
            if (lError != null || lValues.Count == 0) Fail(0xFF, 50000, lError ?? "No statement.");
            else Answer(mSession.Execute((string)lValues[0], lParams), 0xFF);
            mWriter.Flush();
            Done(0xFE, mBuffer.GetBuffer()[mLastDone] & 0x02, 0, 0);
        }
    }

    // One parameter's TYPE_INFO and value (NULL: null); an unsupported type gives its code.
    private object Value(out NpgsqlDbType pType)
    {
        byte lType = mMessage[mPos++];
        pType = NpgsqlDbType.Unknown;
        if (lType is 0xE7 or 0xEF)
        {
            int lMax = U16();
            mPos += 5;
            if (lMax == 0xFFFF) return Plp();
            int lBytes = U16();
            return lBytes == 0xFFFF ? null : Str(lBytes / 2);
        }
        // Parameters of binary, GUID, date-only and other types get an error here, while SQL
        // Server accepts them.
        if (lType is not (0x26 or 0x68 or 0x6F or 0x6C or 0x6A or 0x6D)) return (int)lType;
        int lMaxLength = mMessage[mPos++];
        int lScale = lType is 0x6C or 0x6A ? mMessage[mPos + 1] : 0;
        mPos += lType is 0x6C or 0x6A ? 2 : 0;
        int n = mMessage[mPos++], p = mPos;
        mPos += n;
        pType = lType switch { 0x26 => (n == 0 ? lMaxLength : n) == 8 ? NpgsqlDbType.Bigint : NpgsqlDbType.Integer, 0x68 => NpgsqlDbType.Boolean, 0x6F => NpgsqlDbType.Timestamp, 0x6D => NpgsqlDbType.Double, _ => NpgsqlDbType.Numeric };
        if (n == 0) return null;
        return lType switch
        {
            0x26 => n == 8 ? BitConverter.ToInt64(mMessage, p) : (object)(n == 4 ? Int(p) : n == 2 ? BitConverter.ToInt16(mMessage, p) : mMessage[p]),
            0x68 => mMessage[p] != 0,
            // Days since 1900-01-01, then 1/300 s.
            0x6F => _Base.AddDays(Int(p)).AddMilliseconds((long)(BitConverter.ToUInt32(mMessage, p + 4) / 0.3 + 0.5)),
            0x6D => n == 4 ? BitConverter.ToSingle(mMessage, p) : BitConverter.ToDouble(mMessage, p),
            // decimal: sign byte (1 = positive), then the magnitude little-endian.
            _ => new decimal(Int(p + 1), n > 5 ? Int(p + 5) : 0, n > 9 ? Int(p + 9) : 0, mMessage[p] == 0, (byte)lScale)
        };
    }

    // PLP: total length (all ones: NULL), chunks with their length, 0.
    private string Plp()
    {
        mPos += 8;
        if (BitConverter.ToInt64(mMessage, mPos - 8) == -1) return null;
        StringBuilder lText = new StringBuilder();
        for (int n = Int(mPos); n > 0; n = Int(mPos))
        {
            mPos += 4;
            lText.Append(Str(n / 2));
        }
        mPos += 4;
        return lText.ToString();
    }

    private int Int(int pAt)
    {
        return BitConverter.ToInt32(mMessage, pAt);
    }

    private int U16()
    {
        mPos += 2;
        return BitConverter.ToUInt16(mMessage, mPos - 2);
    }

    private string Str(int pChars)
    {
        mPos += pChars * 2;
        return Encoding.Unicode.GetString(mMessage, mPos - pChars * 2, pChars * 2);
    }

    // pDone: 0xFD (DONE) for a batch, 0xFF (DONEINPROC) in an RPC.
    private void Answer(List<Result> pResults, byte pDone)
    {
        foreach (Result lResult in pResults)
        {
            if (lResult.Error != null) Fail(pDone, lResult.Number, lResult.Error);
            else if (lResult.Names != null) Rows(lResult);
            else if (lResult.Db != null) EnvChange(lResult.Db);
            // ExecuteNonQuery counts a DONE with COUNT whose command is not SELECT.
            if (lResult.Error == null) Done(pDone, lResult.Names != null || lResult.Cmd != 0 && lResult.Count >= 0 ? 0x10 : 0, lResult.Names != null ? 0xC1 : lResult.Cmd, Math.Max(lResult.Count, 0));
        }
        if (pResults.Count == 0) Done(pDone, 0, 0, 0);
    }

    // COLMETADATA and ROW tokens of a result set.
    private void Rows(Result pR)
    {
        int n = pR.Names.Length;
        byte[][] lInfo = new byte[n][];
        Token(0x81);
        mWriter.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            // TYPE_INFO; its 2nd byte is also the length of each value (but strings').
            lInfo[i] = Type.GetTypeCode(pR.Types[i]) switch
            {
                TypeCode.Int16 => new byte[] { 0x26, 2 },
                TypeCode.Int32 => new byte[] { 0x26, 4 },
                TypeCode.Int64 => new byte[] { 0x26, 8 },
                TypeCode.Boolean => new byte[] { 0x68, 1 },
                TypeCode.DateTime => new byte[] { 0x6F, 8 },
                TypeCode.Single or TypeCode.Double => new byte[] { 0x6D, 8 },
                TypeCode.Decimal => new byte[] { 0x6A, 17, 38, (byte)pR.Scales[i] },
                // NVARCHAR(4000), or NVARCHAR(MAX) (PLP) for longer values.
                _ => new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }
            };
            if (lInfo[i][0] == 0xE7 && pR.Rows.Exists(r => Text(r[i])?.Length > 4000)) lInfo[i][1] = lInfo[i][2] = 0xFF;
            mWriter.Write(0);
            mWriter.Write((ushort)1);
            mWriter.Write(lInfo[i]);
            BVar(pR.Names[i]);
        }
        foreach (object[] lRow in pR.Rows)
        {
            Token(0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = lRow[i];
                byte lType = lInfo[i][0];
                bool lPlp = lInfo[i][1] == 0xFF;
                if (v is DBNull)
                {
                    // NULL: length 0, 0xFFFF for NVARCHAR, all ones for PLP.
                    mWriter.Write(lType != 0xE7 ? new byte[1] : lPlp ? BitConverter.GetBytes(-1L) : new byte[] { 0xFF, 0xFF });
                    continue;
                }
                if (lType != 0xE7) mWriter.Write(lInfo[i][1]);
                switch (lType)
                {
                    case 0x26:
                        mWriter.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, lInfo[i][1]);
                        break;
                    case 0x68:
                        mWriter.Write((bool)v);
                        break;
                    case 0x6D:
                        mWriter.Write(Convert.ToDouble(v));
                        break;
                    case 0x6F:
                        // Days since 1900-01-01, then 1/300 s (a full day rolls over).
                        DateTime lDate = (DateTime)v;
                        int lTicks = (int)(lDate.TimeOfDay.TotalMilliseconds * 0.3 + 0.5);
                        mWriter.Write((int)(lDate.Date - _Base).TotalDays + lTicks / 25920000);
                        mWriter.Write(lTicks % 25920000);
                        break;
                    case 0x6A:
                        // Sign, then value * 10^scale, 16 bytes little-endian.
                        decimal lDec = (decimal)v;
                        byte[] lMag = new byte[16];
                        BigInteger.Parse(Math.Abs(lDec).ToString("F" + lInfo[i][3], CultureInfo.InvariantCulture).Replace(".", "")).TryWriteBytes(lMag, out _);
                        mWriter.Write(lDec >= 0);
                        mWriter.Write(lMag);
                        break;
                    default:
                        // PLP: total length, one chunk, terminator 0.
                        byte[] lText = Encoding.Unicode.GetBytes(Text(v));
                        mWriter.Write(lPlp ? BitConverter.GetBytes((long)lText.Length) : BitConverter.GetBytes((ushort)lText.Length));
                        if (lPlp && lText.Length > 0) mWriter.Write(lText.Length);
                        mWriter.Write(lText);
                        if (lPlp) mWriter.Write(0);
                        break;
                }
            }
        }
    }

    private static string Text(object pValue)
    {
        return pValue is DBNull ? null : Convert.ToString(pValue, CultureInfo.InvariantCulture);
    }

    // ENVCHANGE type 1: the current database (the old name is only informative).
    private void EnvChange(string pDb)
    {
        Token(0xE3);
        mWriter.Write((ushort)(3 + 2 * pDb.Length));
        mWriter.Write((byte)1);
        BVar(pDb);
        BVar("");
    }

    private void Fail(byte pDone, int pNumber, string pMessage)
    {
        Token(0xAA);
        mWriter.Write((ushort)(32 + 2 * pMessage.Length));
        mWriter.Write(pNumber);
        // Every error goes out with state 1 and class 16 here, while SQL Server's state and
        // severity depend on the error.
        mWriter.Write(new byte[] { 1, 16 });
        mWriter.Write((ushort)pMessage.Length);
        mWriter.Write(Encoding.Unicode.GetBytes(pMessage));
        BVar("SqlServer");
        BVar("");
        mWriter.Write(1);
        Done(pDone, 2, 0, 0);
    }

    // Every DONE but the last carries MORE: set when another token follows.
    private void Token(byte pToken)
    {
        mWriter.Flush();
        if (mLastDone >= 0) mBuffer.GetBuffer()[mLastDone] |= 0x01;
        mLastDone = -1;
        mWriter.Write(pToken);
    }

    private void Done(byte pToken, int pStatus, int pCmd, long pCount)
    {
        Token(pToken);
        mWriter.Flush();
        mLastDone = mBuffer.Position;
        mWriter.Write((ushort)pStatus);
        mWriter.Write((ushort)pCmd);
        mWriter.Write(pCount);
    }

    private void BVar(string pText)
    {
        mWriter.Write((byte)pText.Length);
        mWriter.Write(Encoding.Unicode.GetBytes(pText));
    }
}
