// Stand-in for Microsoft SQL Server (not part of the product): TDS 7.4 data types — TYPE_INFO and
// values, written for results and read from RPC parameters and bulk-load rows.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>The TYPE_INFO of one column or parameter as it travels on the wire.</summary>
public sealed class TdsTypeInfo
{
    public byte Code;
    public int MaxLength;          // bytes; 0xFFFF = PLP (max) for the 2-byte-length types
    public byte Precision, Scale;
    public byte[]? Collation;
    public SqlType SqlType = SqlType.NVarCharMax;

    public bool IsPlp => Code == TdsTypes.Xml || (MaxLength == 0xFFFF && TdsTypes.HasUShortLength(Code));
}

public static class TdsTypes
{
    // fixed-length types
    public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B,
        Money = 0x3C, DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F;
    // variable-length types
    public const byte Guid = 0x24, IntN = 0x26, Decimal = 0x37, Numeric = 0x3F, BitN = 0x68, DecimalN = 0x6A,
        NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A,
        DateTimeOffsetN = 0x2B, Char = 0x2F, VarChar = 0x27, Binary = 0x2D, VarBinary = 0x25, BigVarBin = 0xA5,
        BigVarChr = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF, Xml = 0xF1, Udt = 0xF0,
        Text = 0x23, Image = 0x22, NText = 0x63, Variant = 0x62;

    /// <summary>Croatian_CI_AS: LCID 1050, case-, kana- and width-insensitive, accent-sensitive.</summary>
    public static readonly byte[] DefaultCollation = [0x1A, 0x04, 0xD0, 0x00, 0x00];
    public const string DefaultCollationName = "Croatian_CI_AS";
    static readonly DateTime Epoch1900 = new(1900, 1, 1);

    static TdsTypes() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static bool HasUShortLength(byte code) => code is BigVarBin or BigVarChr or BigBinary or BigChar or NVarChar or NChar;
    static bool HasByteLength(byte code) => code is Guid or IntN or Decimal or Numeric or BitN or DecimalN or NumericN
        or FltN or MoneyN or DateTimN or DateN or TimeN or DateTime2N or DateTimeOffsetN or Char or VarChar or Binary or VarBinary;

    /// <summary>The code page of a collation (5 bytes: LCID and flags, sort id).</summary>
    public static Encoding EncodingOf(byte[]? collation)
    {
        if (collation == null || collation.Length < 5) return Encoding.GetEncoding(1250);
        uint info = BitConverter.ToUInt32(collation, 0);
        if ((info & (1u << 26)) != 0) return Encoding.UTF8;
        // Only the listed LCIDs pick a code page, and every other falls back to 1252. The sort id
        // in the fifth byte is ignored, so a SQL collation, or an Asian one such as
        // Japanese_CI_AS, decodes with a code page other than SQL Server's, which derives it from
        // the full collation.
        int lcid = (int)(info & 0xFFFFF);
        int codePage = lcid switch
        {
            0x041A or 0x141A or 0x081A or 0x241A or 0x0415 or 0x0405 or 0x040E or 0x0424 or 0x041B or 0x0418 or 0x041C => 1250,
            0x0419 or 0x0402 or 0x0C1A or 0x201A or 0x0422 or 0x042F => 1251,
            0x0408 => 1253,
            0x041F => 1254,
            _ => 1252,
        };
        return Encoding.GetEncoding(codePage);
    }

    static int DecimalLength(byte precision) => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;
    static int TimeLength(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    // ---------------------------------------------------------------- writing (results, RETURNVALUE)

    /// <summary>The wire form of a SqlType as the stand-in sends it in COLMETADATA and RETURNVALUE.</summary>
    public static TdsTypeInfo ForResult(SqlType t)
    {
        var i = new TdsTypeInfo { SqlType = t, Scale = t.Scale, Precision = t.Precision };
        switch (t.Kind)
        {
            case SqlTypeKind.Int: i.Code = IntN; i.MaxLength = 4; break;
            case SqlTypeKind.BigInt: i.Code = IntN; i.MaxLength = 8; break;
            case SqlTypeKind.SmallInt: i.Code = IntN; i.MaxLength = 2; break;
            case SqlTypeKind.TinyInt: i.Code = IntN; i.MaxLength = 1; break;
            case SqlTypeKind.Bit: i.Code = BitN; i.MaxLength = 1; break;
            case SqlTypeKind.Decimal:
                i.Code = DecimalN;
                if (i.Precision == 0) i.Precision = 18;
                if (i.Scale > i.Precision) i.Scale = i.Precision;
                i.MaxLength = 17;                          // as SQL Server announces it; SqlBulkCopy sends 17-byte values back
                break;
            case SqlTypeKind.Money: i.Code = MoneyN; i.MaxLength = 8; break;
            case SqlTypeKind.SmallMoney: i.Code = MoneyN; i.MaxLength = 4; break;
            case SqlTypeKind.Float: i.Code = FltN; i.MaxLength = 8; break;
            case SqlTypeKind.Real: i.Code = FltN; i.MaxLength = 4; break;
            case SqlTypeKind.DateTime: i.Code = DateTimN; i.MaxLength = 8; break;
            case SqlTypeKind.SmallDateTime: i.Code = DateTimN; i.MaxLength = 4; break;
            case SqlTypeKind.Date: i.Code = DateN; i.MaxLength = 3; break;
            case SqlTypeKind.Time: i.Code = TimeN; i.Scale = Math.Min(t.Scale, (byte)7); break;
            case SqlTypeKind.DateTime2: i.Code = DateTime2N; i.Scale = Math.Min(t.Scale, (byte)7); break;
            case SqlTypeKind.DateTimeOffset: i.Code = DateTimeOffsetN; i.Scale = Math.Min(t.Scale, (byte)7); break;
            // ntext and text go out as nvarchar(max) and varchar(max), and image below as
            // varbinary(max). SQL Server announces such columns with their own legacy TDS types
            // and sends text pointers with their values.
            case SqlTypeKind.NVarChar or SqlTypeKind.NText:
                // Each character type here is announced with DefaultCollation, where SQL Server
                // sends each column's own collation.
                i.Code = NVarChar; i.Collation = DefaultCollation;
                i.MaxLength = t.Kind == SqlTypeKind.NText || t.Length < 0 || t.Length > 4000 ? 0xFFFF : t.Length == 0 ? 8000 : t.Length * 2;
                break;
            case SqlTypeKind.VarChar or SqlTypeKind.Text:
                i.Code = BigVarChr; i.Collation = DefaultCollation;
                i.MaxLength = t.Kind == SqlTypeKind.Text || t.Length < 0 || t.Length > 8000 ? 0xFFFF : t.Length == 0 ? 8000 : t.Length;
                break;
            case SqlTypeKind.NChar: i.Code = NChar; i.Collation = DefaultCollation; i.MaxLength = Math.Clamp(t.Length, 1, 4000) * 2; break;
            case SqlTypeKind.Char: i.Code = BigChar; i.Collation = DefaultCollation; i.MaxLength = Math.Clamp(t.Length, 1, 8000); break;
            case SqlTypeKind.VarBinary or SqlTypeKind.Image:
                i.Code = BigVarBin;
                i.MaxLength = t.Kind == SqlTypeKind.Image || t.Length < 0 || t.Length > 8000 ? 0xFFFF : t.Length == 0 ? 8000 : t.Length;
                break;
            case SqlTypeKind.Binary: i.Code = BigBinary; i.MaxLength = Math.Clamp(t.Length, 1, 8000); break;
            case SqlTypeKind.UniqueIdentifier: i.Code = Guid; i.MaxLength = 16; break;
            case SqlTypeKind.Xml: i.Code = Xml; break;
            // Kinds not listed throw, so such a result cannot be sent at all. SQL Server returns
            // columns of every type, sql_variant and CLR types included.
            default: throw new NotSupportedException("type " + t.Kind);
        }
        return i;
    }

    public static void WriteTypeInfo(TdsWriter w, TdsTypeInfo i)
    {
        w.Byte(i.Code);
        switch (i.Code)
        {
            case IntN or BitN or FltN or MoneyN or DateTimN or Guid: w.Byte((byte)i.MaxLength); break;
            case DecimalN or NumericN: w.Byte((byte)i.MaxLength); w.Byte(i.Precision); w.Byte(i.Scale); break;
            case TimeN or DateTime2N or DateTimeOffsetN: w.Byte(i.Scale); break;
            case DateN: break;
            case Xml: w.Byte(0); break;
            case BigVarChr or BigChar or NVarChar or NChar: w.UInt16((ushort)i.MaxLength); w.Bytes(i.Collation ?? DefaultCollation); break;
            case BigVarBin or BigBinary: w.UInt16((ushort)i.MaxLength); break;
            default: throw new NotSupportedException($"TDS type 0x{i.Code:X2}");
        }
    }

    /// <summary>Writes a value in the form WriteTypeInfo announced (ROW tokens, RETURNVALUE).</summary>
    public static void WriteValue(TdsWriter w, TdsTypeInfo i, object? v)
    {
        if (v is DBNull) v = null;
        switch (i.Code)
        {
            case IntN:
                if (v == null) { w.Byte(0); return; }
                w.Byte((byte)i.MaxLength);
                switch (i.MaxLength)
                {
                    case 1: w.Byte(Convert.ToByte(v, CultureInfo.InvariantCulture)); break;
                    case 2: w.Int16(Convert.ToInt16(v, CultureInfo.InvariantCulture)); break;
                    case 4: w.Int32(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
                    default: w.Int64(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                }
                return;
            case BitN:
                if (v == null) { w.Byte(0); return; }
                w.Byte(1); w.Byte(Convert.ToBoolean(v, CultureInfo.InvariantCulture) ? (byte)1 : (byte)0);
                return;
            case FltN:
                if (v == null) { w.Byte(0); return; }
                w.Byte((byte)i.MaxLength);
                if (i.MaxLength == 4) w.Single(Convert.ToSingle(v, CultureInfo.InvariantCulture)); else w.Double(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                return;
            case MoneyN:
                if (v == null) { w.Byte(0); return; }
                {
                    long units = (long)decimal.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture) * 10000m, MidpointRounding.AwayFromZero);
                    w.Byte((byte)i.MaxLength);
                    if (i.MaxLength == 4) w.Int32((int)units); else { w.Int32((int)(units >> 32)); w.UInt32((uint)units); }
                }
                return;
            case DecimalN or NumericN:
                if (v == null) { w.Byte(0); return; }
                WriteDecimal(w, Convert.ToDecimal(v, CultureInfo.InvariantCulture), i.Precision, i.Scale);
                return;
            case DateTimN:
                if (v == null) { w.Byte(0); return; }
                {
                    var d = ToDateTime(v);
                    w.Byte((byte)i.MaxLength);
                    if (i.MaxLength == 4)
                    {
                        var m = d.AddSeconds(30);
                        w.UInt16((ushort)(m.Date - Epoch1900).Days);
                        w.UInt16((ushort)(m.Hour * 60 + m.Minute));
                    }
                    else
                    {
                        int days = (d.Date - Epoch1900).Days;
                        long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                        if (ticks >= 300L * 86400) { days++; ticks = 0; }
                        w.Int32(days); w.UInt32((uint)ticks);
                    }
                }
                return;
            case DateN:
                if (v == null) { w.Byte(0); return; }
                w.Byte(3); WriteDays(w, ToDateTime(v));
                return;
            case TimeN:
                if (v == null) { w.Byte(0); return; }
                w.Byte((byte)TimeLength(i.Scale));
                WriteTime(w, v is TimeSpan ts ? ts.Ticks : ToDateTime(v).TimeOfDay.Ticks, i.Scale);
                return;
            case DateTime2N:
                if (v == null) { w.Byte(0); return; }
                {
                    var d = ToDateTime(v);
                    w.Byte((byte)(TimeLength(i.Scale) + 3));
                    WriteTime(w, d.TimeOfDay.Ticks, i.Scale); WriteDays(w, d);
                }
                return;
            case DateTimeOffsetN:
                if (v == null) { w.Byte(0); return; }
                {
                    var o = v is DateTimeOffset dto ? dto : new DateTimeOffset(System.DateTime.SpecifyKind(ToDateTime(v), DateTimeKind.Unspecified), TimeSpan.Zero);
                    var u = o.UtcDateTime;
                    w.Byte((byte)(TimeLength(i.Scale) + 5));
                    WriteTime(w, u.TimeOfDay.Ticks, i.Scale); WriteDays(w, u); w.Int16((short)o.Offset.TotalMinutes);
                }
                return;
            case Guid:
                if (v == null) { w.Byte(0); return; }
                w.Byte(16); w.Bytes((v is System.Guid g ? g : v is byte[] b ? new System.Guid(b) : System.Guid.Parse(v.ToString()!)).ToByteArray());
                return;
            case Xml:
                WritePlp(w, v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!));
                return;
            case BigVarChr or BigChar or NVarChar or NChar or BigVarBin or BigBinary:
                {
                    byte[]? bytes = v == null ? null : i.Code switch
                    {
                        NVarChar => Encoding.Unicode.GetBytes(ToText(v)),
                        NChar => Encoding.Unicode.GetBytes(ToText(v).PadRight(i.MaxLength / 2)),   // char(n) comes back padded, as from SQL Server
                        BigVarChr => EncodingOf(i.Collation).GetBytes(ToText(v)),
                        BigChar => EncodingOf(i.Collation).GetBytes(ToText(v).PadRight(i.MaxLength)),
                        _ => v as byte[] ?? throw new InvalidCastException("binary column got " + v.GetType().Name),
                    };
                    if (i.MaxLength == 0xFFFF) { WritePlp(w, bytes); return; }
                    if (bytes == null) { w.UInt16(0xFFFF); return; }
                    if (bytes.Length > i.MaxLength) bytes = bytes[..i.MaxLength];
                    w.UInt16((ushort)bytes.Length); w.Bytes(bytes);
                }
                return;
            default: throw new NotSupportedException($"TDS type 0x{i.Code:X2}");
        }
    }

    static string ToText(object v) => v switch
    {
        string s => s,
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    static DateTime ToDateTime(object v) => v switch
    {
        DateTime d => d,
        DateTimeOffset o => o.DateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        string s => System.DateTime.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToDateTime(v, CultureInfo.InvariantCulture),
    };

    static void WriteDays(TdsWriter w, DateTime d)
    {
        int days = (int)(d.Date.Ticks / TimeSpan.TicksPerDay);
        w.Byte((byte)days); w.Byte((byte)(days >> 8)); w.Byte((byte)(days >> 16));
    }

    static void WriteTime(TdsWriter w, long ticks, byte scale)
    {
        long units = ticks / (long)Math.Pow(10, 7 - scale);
        int len = TimeLength(scale);
        for (int k = 0; k < len; k++) w.Byte((byte)(units >> (8 * k)));
    }

    static void WriteDecimal(TdsWriter w, decimal value, byte precision, byte scale)
    {
        // the value scaled to the column's scale, as an unsigned integer of 4, 8, 12 or 16 bytes
        var rounded = decimal.Round(value, Math.Min((int)scale, 28), MidpointRounding.AwayFromZero);
        Span<int> bits = stackalloc int[4];
        decimal.GetBits(rounded, bits);
        var mantissa = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
        int valueScale = (bits[3] >> 16) & 0xFF;
        mantissa *= BigInteger.Pow(10, scale - Math.Min(valueScale, (int)scale));
        int len = DecimalLength(precision);
        w.Byte((byte)len);
        w.Byte(rounded < 0 ? (byte)0 : (byte)1);
        var raw = mantissa.ToByteArray(isUnsigned: true, isBigEndian: false);
        for (int k = 0; k < len - 1; k++) w.Byte(k < raw.Length ? raw[k] : (byte)0);
    }

    static void WritePlp(TdsWriter w, byte[]? bytes)
    {
        if (bytes == null) { w.UInt64(ulong.MaxValue); return; }
        w.UInt64((ulong)bytes.Length);
        if (bytes.Length > 0) { w.UInt32((uint)bytes.Length); w.Bytes(bytes); }
        w.UInt32(0);
    }

    // ---------------------------------------------------------------- reading (RPC parameters, bulk load)

    public static TdsTypeInfo ReadTypeInfo(TdsReader r)
    {
        var i = new TdsTypeInfo { Code = r.Byte() };
        switch (i.Code)
        {
            case Int1: i.MaxLength = 1; i.SqlType = new(SqlTypeKind.TinyInt); break;
            case Bit: i.MaxLength = 1; i.SqlType = SqlType.Bit; break;
            case Int2: i.MaxLength = 2; i.SqlType = new(SqlTypeKind.SmallInt); break;
            case Int4: i.MaxLength = 4; i.SqlType = SqlType.Int; break;
            case Int8: i.MaxLength = 8; i.SqlType = SqlType.BigInt; break;
            case Flt4: i.MaxLength = 4; i.SqlType = new(SqlTypeKind.Real); break;
            case Flt8: i.MaxLength = 8; i.SqlType = SqlType.Float; break;
            case Money: i.MaxLength = 8; i.SqlType = new(SqlTypeKind.Money); break;
            case Money4: i.MaxLength = 4; i.SqlType = new(SqlTypeKind.SmallMoney); break;
            case DateTime: i.MaxLength = 8; i.SqlType = SqlType.DateTime; break;
            case DateTim4: i.MaxLength = 4; i.SqlType = new(SqlTypeKind.SmallDateTime); break;
            case Null: i.MaxLength = 0; i.SqlType = SqlType.NVarChar(1); break;
            case IntN:
                i.MaxLength = r.Byte();
                i.SqlType = i.MaxLength switch { 1 => new(SqlTypeKind.TinyInt), 2 => new(SqlTypeKind.SmallInt), 8 => SqlType.BigInt, _ => SqlType.Int };
                break;
            case BitN: i.MaxLength = r.Byte(); i.SqlType = SqlType.Bit; break;
            case FltN: i.MaxLength = r.Byte(); i.SqlType = i.MaxLength == 4 ? new(SqlTypeKind.Real) : SqlType.Float; break;
            case MoneyN: i.MaxLength = r.Byte(); i.SqlType = new(i.MaxLength == 4 ? SqlTypeKind.SmallMoney : SqlTypeKind.Money); break;
            case DateTimN: i.MaxLength = r.Byte(); i.SqlType = i.MaxLength == 4 ? new(SqlTypeKind.SmallDateTime) : SqlType.DateTime; break;
            case Guid: i.MaxLength = r.Byte(); i.SqlType = new(SqlTypeKind.UniqueIdentifier); break;
            case Decimal or Numeric or DecimalN or NumericN:
                i.MaxLength = r.Byte(); i.Precision = r.Byte(); i.Scale = r.Byte();
                i.SqlType = SqlType.Decimal(i.Precision, i.Scale);
                break;
            case DateN: i.SqlType = new(SqlTypeKind.Date); break;
            case TimeN: i.Scale = r.Byte(); i.SqlType = new(SqlTypeKind.Time, 0, 0, i.Scale); break;
            case DateTime2N: i.Scale = r.Byte(); i.SqlType = new(SqlTypeKind.DateTime2, 0, 0, i.Scale); break;
            case DateTimeOffsetN: i.Scale = r.Byte(); i.SqlType = new(SqlTypeKind.DateTimeOffset, 0, 0, i.Scale); break;
            case BigVarChr or BigChar or NVarChar or NChar:
                i.MaxLength = r.UInt16(); i.Collation = r.Bytes(5);
                {
                    bool unicode = i.Code is NVarChar or NChar;
                    int chars = i.MaxLength == 0xFFFF ? -1 : unicode ? i.MaxLength / 2 : i.MaxLength;
                    i.SqlType = new(i.Code switch { BigVarChr => SqlTypeKind.VarChar, BigChar => SqlTypeKind.Char, NVarChar => SqlTypeKind.NVarChar, _ => SqlTypeKind.NChar }, chars);
                }
                break;
            case BigVarBin or BigBinary:
                i.MaxLength = r.UInt16();
                i.SqlType = new(i.Code == BigVarBin ? SqlTypeKind.VarBinary : SqlTypeKind.Binary, i.MaxLength == 0xFFFF ? -1 : i.MaxLength);
                break;
            case Char or VarChar or Binary or VarBinary:
                i.MaxLength = r.Byte();
                if (i.Code is Char or VarChar) i.Collation = r.Bytes(5);
                i.SqlType = new(i.Code switch { Char => SqlTypeKind.Char, VarChar => SqlTypeKind.VarChar, Binary => SqlTypeKind.Binary, _ => SqlTypeKind.VarBinary }, i.MaxLength);
                break;
            case Xml:
                if (r.Byte() != 0) { r.BVarChar(); r.BVarChar(); r.UsVarChar(); }
                i.SqlType = new(SqlTypeKind.Xml, -1);
                break;
            case Text or NText or Image:
                i.MaxLength = r.Int32();
                if (i.Code != Image) i.Collation = r.Bytes(5);
                i.SqlType = new(i.Code switch { Text => SqlTypeKind.Text, NText => SqlTypeKind.NText, _ => SqlTypeKind.Image }, -1);
                break;
            case Variant: i.MaxLength = r.Int32(); i.SqlType = SqlType.NVarCharMax; break;
            // Table-valued parameters and CLR user-defined types (the Udt code declared above has
            // no case here) end in NotSupportedException, while SQL Server accepts both. Raised
            // while an RPC's parameters are read, this fails the whole request, which the
            // connection then answers with error 50000.
            default: throw new NotSupportedException($"TDS type 0x{i.Code:X2} is not supported by the stand-in");
        }
        return i;
    }

    /// <summary>Reads one value. In bulk-load rows text/ntext/image carry a text pointer; in RPC parameters they do not.</summary>
    public static object? ReadValue(TdsReader r, TdsTypeInfo i, bool textPointer = false)
    {
        switch (i.Code)
        {
            case Null: return null;
            case Int1 or Bit or Int2 or Int4 or Int8 or Flt4 or Flt8 or Money or Money4 or DateTime or DateTim4:
                return Fixed(r, i.Code, i.MaxLength);
            case Variant:
                {
                    int total = r.Int32();
                    if (total == 0) return null;
                    var baseInfo = new TdsTypeInfo { Code = r.Byte() };
                    int props = r.Byte();
                    int end = r.Position + total - 2;
                    switch (baseInfo.Code)
                    {
                        case Decimal or Numeric or DecimalN or NumericN: baseInfo.Precision = r.Byte(); baseInfo.Scale = r.Byte(); break;
                        case TimeN or DateTime2N or DateTimeOffsetN: baseInfo.Scale = r.Byte(); break;
                        case BigVarChr or BigChar or NVarChar or NChar: baseInfo.Collation = r.Bytes(5); r.UInt16(); break;
                        case BigVarBin or BigBinary: r.UInt16(); break;
                        default: r.Skip(props); break;
                    }
                    var bytes = r.Bytes(end - r.Position);
                    return Decode(bytes, baseInfo);
                }
        }
        if (i.IsPlp)
        {
            ulong total = r.UInt64();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = r.Int32();
                if (chunk == 0) break;
                ms.Write(r.Data, r.Position, chunk); r.Skip(chunk);
            }
            return Decode(ms.ToArray(), i);
        }
        if (i.Code is Text or NText or Image)
        {
            if (textPointer)
            {
                int ptr = r.Byte();
                if (ptr == 0) return null;
                r.Skip(ptr + 8);
            }
            int n = r.Int32();
            return n < 0 ? null : Decode(r.Bytes(n), i);
        }
        if (HasUShortLength(i.Code))
        {
            int n = r.UInt16();
            return n == 0xFFFF ? null : Decode(r.Bytes(n), i);
        }
        if (HasByteLength(i.Code))
        {
            int n = r.Byte();
            if (n == 0 && i.Code is not (Char or VarChar or Binary or VarBinary)) return null;
            return Decode(r.Bytes(n), i);
        }
        throw new NotSupportedException($"TDS type 0x{i.Code:X2}");
    }

    static object Fixed(TdsReader r, byte code, int len) => code switch
    {
        Int1 => r.Byte(),
        Bit => r.Byte() != 0,
        Int2 => r.Int16(),
        Int4 => r.Int32(),
        Int8 => r.Int64(),
        Flt4 => r.Single(),
        Flt8 => r.Double(),
        Money => ((long)r.Int32() << 32 | r.UInt32()) / 10000m,
        Money4 => r.Int32() / 10000m,
        DateTime => Epoch1900.AddDays(r.Int32()).AddMilliseconds((long)(r.UInt32() / 0.3 + 0.5)),
        _ => Epoch1900.AddDays(r.UInt16()).AddMinutes(r.UInt16()),
    };

    /// <summary>Turns the data bytes of a non-null value into the CLR value of its SqlType.</summary>
    static object Decode(byte[] b, TdsTypeInfo i)
    {
        var r = new TdsReader(b);
        switch (i.Code)
        {
            case IntN: return b.Length switch { 1 => b[0], 2 => r.Int16(), 8 => r.Int64(), _ => (object)r.Int32() };
            case BitN: return b[0] != 0;
            case FltN: return b.Length == 4 ? r.Single() : r.Double();
            case MoneyN: return Fixed(r, b.Length == 4 ? Money4 : Money, b.Length);
            case DateTimN: return Fixed(r, b.Length == 4 ? DateTim4 : DateTime, b.Length);
            case Int1 or Bit or Int2 or Int4 or Int8 or Flt4 or Flt8 or Money or Money4 or DateTime or DateTim4: return Fixed(r, i.Code, b.Length);
            case Guid: return new System.Guid(b);
            case Decimal or Numeric or DecimalN or NumericN:
                {
                    var mantissa = new BigInteger(b.AsSpan(1), isUnsigned: true, isBigEndian: false);
                    if (b[0] == 0) mantissa = -mantissa;
                    return ToDecimal(mantissa, i.Scale);
                }
            case DateN: return ReadDays(b, 0);
            case TimeN: return new TimeSpan(ReadTime(b, b.Length, i.Scale));
            case DateTime2N:
                {
                    int tl = b.Length - 3;
                    return ReadDays(b, tl).AddTicks(ReadTime(b, tl, i.Scale));
                }
            case DateTimeOffsetN:
                {
                    int tl = b.Length - 5;
                    var utc = ReadDays(b, tl).AddTicks(ReadTime(b, tl, i.Scale));
                    var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(b, b.Length - 2));
                    return new DateTimeOffset(System.DateTime.SpecifyKind(utc + offset, DateTimeKind.Unspecified), offset);
                }
            case NVarChar or NChar or NText: return Encoding.Unicode.GetString(b);
            case Xml: return Encoding.Unicode.GetString(b).TrimStart('\uFEFF');
            case BigVarChr or BigChar or Char or VarChar or Text: return EncodingOf(i.Collation).GetString(b);
            default: return b;
        }
    }

    static decimal ToDecimal(BigInteger mantissa, int scale)
    {
        // decimal holds 96 bits: drop digits of scale until it fits
        var limit = (BigInteger.One << 96) - 1;
        // Values with more than 28 decimal places, or with a mantissa over 96 bits, lose trailing
        // digits, cut toward zero, until they fit .NET decimal. SQL Server keeps all 38 digits: a
        // decimal(38,30) value 0.123456789012345678901234567890 is divided twice and arrives as
        // 0.1234567890123456789012345678. An integer part too big even at scale 0 throws
        // OverflowException.
        while ((BigInteger.Abs(mantissa) > limit || scale > 28) && scale > 0) { mantissa = BigInteger.Divide(mantissa, 10); scale--; }
        bool negative = mantissa.Sign < 0;
        var abs = BigInteger.Abs(mantissa);
        if (abs > limit) throw new OverflowException("decimal value out of range");
        var bytes = abs.ToByteArray(isUnsigned: true, isBigEndian: false);
        Array.Resize(ref bytes, 12);
        return new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), negative, (byte)scale);
    }

    static System.DateTime ReadDays(byte[] b, int at) => new(((long)(b[at] | b[at + 1] << 8 | b[at + 2] << 16)) * TimeSpan.TicksPerDay);

    static long ReadTime(byte[] b, int len, byte scale)
    {
        long units = 0;
        for (int k = 0; k < len; k++) units |= (long)b[k] << (8 * k);
        return units * (long)Math.Pow(10, 7 - scale);
    }
}
