// Stand-in for Microsoft SQL Server (not part of the product): SQL Server data types for the engine —
// names, catalog numbers, precedence, the result-type rules of operators and aggregates, and the conversion
// of values between SQL Server types, their SQLite storage form and the CLR types handed to the protocol layer.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn.Engine;

/// <summary>Type helpers. Storage form in SQLite: integers as INTEGER, decimal/money/float as REAL (rounded to the
/// declared scale when read), date/time as ISO text "yyyy-MM-dd HH:mm:ss.fffffff", uniqueidentifier as upper text,
/// bit as 0/1, binary as BLOB, strings as TEXT.</summary>
static class SqlTypes
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    public static readonly SqlType SmallInt = new(SqlTypeKind.SmallInt);
    public static readonly SqlType TinyInt = new(SqlTypeKind.TinyInt);
    public static readonly SqlType Money = new(SqlTypeKind.Money);
    public static readonly SqlType Date = new(SqlTypeKind.Date);
    public static readonly SqlType DateTime2 = new(SqlTypeKind.DateTime2, 0, 0, 7);
    public static readonly SqlType Guid = new(SqlTypeKind.UniqueIdentifier);
    public static readonly SqlType SysName = new(SqlTypeKind.NVarChar, 128);
    public static readonly SqlType VarBinaryMax = new(SqlTypeKind.VarBinary, -1);
    public static readonly SqlType Numeric38 = SqlType.Decimal(38, 0);

    public static bool IsString(this SqlType? t) => t != null && t.Kind is SqlTypeKind.NVarChar or SqlTypeKind.VarChar
        or SqlTypeKind.NChar or SqlTypeKind.Char or SqlTypeKind.NText or SqlTypeKind.Text or SqlTypeKind.Xml;
    public static bool IsUnicode(this SqlType? t) => t != null && t.Kind is SqlTypeKind.NVarChar or SqlTypeKind.NChar or SqlTypeKind.NText or SqlTypeKind.Xml;
    public static bool IsInteger(this SqlType? t) => t != null && t.Kind is SqlTypeKind.Int or SqlTypeKind.BigInt or SqlTypeKind.SmallInt or SqlTypeKind.TinyInt;
    public static bool IsExactNumeric(this SqlType? t) => t != null && (t.IsInteger() || t.Kind is SqlTypeKind.Bit or SqlTypeKind.Decimal or SqlTypeKind.Money or SqlTypeKind.SmallMoney);
    public static bool IsNumeric(this SqlType? t) => t != null && (t.IsExactNumeric() || t.Kind is SqlTypeKind.Float or SqlTypeKind.Real);
    public static bool IsDecimalLike(this SqlType? t) => t != null && t.Kind is SqlTypeKind.Decimal or SqlTypeKind.Money or SqlTypeKind.SmallMoney;
    public static bool IsDateTime(this SqlType? t) => t != null && t.Kind is SqlTypeKind.DateTime or SqlTypeKind.SmallDateTime or SqlTypeKind.DateTime2
        or SqlTypeKind.Date or SqlTypeKind.Time or SqlTypeKind.DateTimeOffset;
    public static bool IsBinary(this SqlType? t) => t != null && t.Kind is SqlTypeKind.VarBinary or SqlTypeKind.Binary or SqlTypeKind.Image;

    // ---- names ----
    public static SqlType? Parse(string text)
    {
        text = text.Trim().ToLowerInvariant();
        int p = text.IndexOf('(');
        string name = (p < 0 ? text : text[..p]).Trim();
        int a = 0, b = 0; bool hasA = false, hasB = false;
        if (p >= 0)
        {
            var args = text[(p + 1)..text.LastIndexOf(')')].Split(',');
            string s0 = args[0].Trim();
            if (s0 == "max") { a = -1; hasA = true; }
            else if (int.TryParse(s0, out a)) hasA = true;
            if (args.Length > 1 && int.TryParse(args[1].Trim(), out b)) hasB = true;
        }
        return FromName(name, hasA ? a : null, hasB ? b : null);
    }

    public static SqlType? FromName(string name, int? a, int? b)
    {
        switch (name.ToLowerInvariant())
        {
            case "int": case "integer": return SqlType.Int;
            case "bigint": return SqlType.BigInt;
            case "smallint": return SmallInt;
            case "tinyint": return TinyInt;
            case "bit": return SqlType.Bit;
            // The names numeric and dec become the decimal kind too, so SystemTypeId reports 106
            // for a column declared numeric, where SQL Server lists numeric columns with system
            // type 108.
            case "decimal": case "numeric": case "dec": return SqlType.Decimal((byte)(a ?? 18), (byte)(b ?? 0));
            case "money": return Money;
            case "smallmoney": return new SqlType(SqlTypeKind.SmallMoney);
            case "float": return a is > 0 and <= 24 ? new SqlType(SqlTypeKind.Real) : SqlType.Float;
            case "real": return new SqlType(SqlTypeKind.Real);
            case "datetime": return SqlType.DateTime;
            case "smalldatetime": return new SqlType(SqlTypeKind.SmallDateTime);
            case "datetime2": return new SqlType(SqlTypeKind.DateTime2, 0, 0, (byte)(a ?? 7));
            case "date": return Date;
            case "time": return new SqlType(SqlTypeKind.Time, 0, 0, (byte)(a ?? 7));
            case "datetimeoffset": return new SqlType(SqlTypeKind.DateTimeOffset, 0, 0, (byte)(a ?? 7));
            // A missing length gives 1 here for nvarchar, varchar, nchar, char, varbinary and
            // binary in every context. SQL Server uses 1 only in declarations and uses 30 when
            // CAST or CONVERT leaves the length out.
            case "nvarchar": return new SqlType(SqlTypeKind.NVarChar, a ?? 1);
            case "varchar": return new SqlType(SqlTypeKind.VarChar, a ?? 1);
            case "nchar": return new SqlType(SqlTypeKind.NChar, a ?? 1);
            case "char": case "character": return new SqlType(SqlTypeKind.Char, a ?? 1);
            case "ntext": return new SqlType(SqlTypeKind.NText, -1);
            case "text": return new SqlType(SqlTypeKind.Text, -1);
            case "sysname": return SysName;
            case "varbinary": return new SqlType(SqlTypeKind.VarBinary, a ?? 1);
            case "binary": return new SqlType(SqlTypeKind.Binary, a ?? 1);
            case "image": return new SqlType(SqlTypeKind.Image, -1);
            // rowversion and timestamp become a plain binary(8) here, so SystemTypeId reports 173
            // for them. SQL Server's catalog lists timestamp as its own system type, 189.
            case "rowversion": case "timestamp": return new SqlType(SqlTypeKind.Binary, 8);
            case "uniqueidentifier": return Guid;
            case "xml": return new SqlType(SqlTypeKind.Xml, -1);
            default: return null;
        }
    }

    public static string Name(SqlTypeKind k) => k switch
    {
        SqlTypeKind.Int => "int", SqlTypeKind.BigInt => "bigint", SqlTypeKind.SmallInt => "smallint", SqlTypeKind.TinyInt => "tinyint",
        SqlTypeKind.Bit => "bit", SqlTypeKind.Decimal => "decimal", SqlTypeKind.Money => "money", SqlTypeKind.SmallMoney => "smallmoney",
        SqlTypeKind.Float => "float", SqlTypeKind.Real => "real", SqlTypeKind.DateTime => "datetime", SqlTypeKind.SmallDateTime => "smalldatetime",
        SqlTypeKind.DateTime2 => "datetime2", SqlTypeKind.Date => "date", SqlTypeKind.Time => "time", SqlTypeKind.DateTimeOffset => "datetimeoffset",
        SqlTypeKind.NVarChar => "nvarchar", SqlTypeKind.VarChar => "varchar", SqlTypeKind.NChar => "nchar", SqlTypeKind.Char => "char",
        SqlTypeKind.NText => "ntext", SqlTypeKind.Text => "text", SqlTypeKind.VarBinary => "varbinary", SqlTypeKind.Binary => "binary",
        SqlTypeKind.Image => "image", SqlTypeKind.UniqueIdentifier => "uniqueidentifier", SqlTypeKind.Xml => "xml", _ => k.ToString().ToLowerInvariant(),
    };

    /// <summary>The type as written in T-SQL (also the declared type of a SQLite column; max is written -1 there).</summary>
    public static string ToText(SqlType t, bool forSqlite = false) => t.Kind switch
    {
        SqlTypeKind.Decimal => $"decimal({t.Precision},{t.Scale})",
        SqlTypeKind.DateTime2 or SqlTypeKind.Time or SqlTypeKind.DateTimeOffset => $"{Name(t.Kind)}({t.Scale})",
        SqlTypeKind.NVarChar or SqlTypeKind.VarChar or SqlTypeKind.NChar or SqlTypeKind.Char or SqlTypeKind.VarBinary or SqlTypeKind.Binary
            => $"{Name(t.Kind)}({(t.Length < 0 ? (forSqlite ? "-1" : "max") : t.Length.ToString(CultureInfo.InvariantCulture))})",
        _ => Name(t.Kind),
    };

    public static int SystemTypeId(SqlTypeKind k) => k switch
    {
        SqlTypeKind.Int => 56, SqlTypeKind.BigInt => 127, SqlTypeKind.SmallInt => 52, SqlTypeKind.TinyInt => 48, SqlTypeKind.Bit => 104,
        SqlTypeKind.Decimal => 106, SqlTypeKind.Money => 60, SqlTypeKind.SmallMoney => 122, SqlTypeKind.Float => 62, SqlTypeKind.Real => 59,
        SqlTypeKind.DateTime => 61, SqlTypeKind.SmallDateTime => 58, SqlTypeKind.DateTime2 => 42, SqlTypeKind.Date => 40, SqlTypeKind.Time => 41,
        SqlTypeKind.DateTimeOffset => 43, SqlTypeKind.NVarChar => 231, SqlTypeKind.VarChar => 167, SqlTypeKind.NChar => 239, SqlTypeKind.Char => 175,
        SqlTypeKind.NText => 99, SqlTypeKind.Text => 35, SqlTypeKind.VarBinary => 165, SqlTypeKind.Binary => 173, SqlTypeKind.Image => 34,
        SqlTypeKind.UniqueIdentifier => 36, SqlTypeKind.Xml => 241, _ => 0,
    };

    /// <summary>sys.columns.max_length (bytes; -1 = max).</summary>
    public static int MaxLength(SqlType t) => t.Kind switch
    {
        SqlTypeKind.Int => 4, SqlTypeKind.BigInt => 8, SqlTypeKind.SmallInt => 2, SqlTypeKind.TinyInt => 1, SqlTypeKind.Bit => 1,
        SqlTypeKind.Decimal => t.Precision <= 9 ? 5 : t.Precision <= 19 ? 9 : t.Precision <= 28 ? 13 : 17,
        SqlTypeKind.Money => 8, SqlTypeKind.SmallMoney => 4, SqlTypeKind.Float => 8, SqlTypeKind.Real => 4,
        SqlTypeKind.DateTime => 8, SqlTypeKind.SmallDateTime => 4, SqlTypeKind.Date => 3,
        SqlTypeKind.DateTime2 => t.Scale <= 2 ? 6 : t.Scale <= 4 ? 7 : 8, SqlTypeKind.Time => t.Scale <= 2 ? 3 : t.Scale <= 4 ? 4 : 5,
        SqlTypeKind.DateTimeOffset => t.Scale <= 2 ? 8 : t.Scale <= 4 ? 9 : 10,
        SqlTypeKind.NVarChar or SqlTypeKind.NChar => t.Length < 0 ? -1 : t.Length * 2,
        SqlTypeKind.NText or SqlTypeKind.Text or SqlTypeKind.Image => 16, SqlTypeKind.Xml => -1,
        SqlTypeKind.UniqueIdentifier => 16,
        _ => t.Length,
    };

    public static int Precision(SqlType t) => t.Kind switch
    {
        SqlTypeKind.Int => 10, SqlTypeKind.BigInt => 19, SqlTypeKind.SmallInt => 5, SqlTypeKind.TinyInt => 3, SqlTypeKind.Bit => 1,
        SqlTypeKind.Decimal => t.Precision, SqlTypeKind.Money => 19, SqlTypeKind.SmallMoney => 10, SqlTypeKind.Float => 53, SqlTypeKind.Real => 24,
        SqlTypeKind.DateTime => 23, SqlTypeKind.SmallDateTime => 16, SqlTypeKind.Date => 10, SqlTypeKind.DateTime2 => t.Scale == 0 ? 19 : 20 + t.Scale,
        SqlTypeKind.Time => t.Scale == 0 ? 8 : 9 + t.Scale, SqlTypeKind.DateTimeOffset => t.Scale == 0 ? 26 : 27 + t.Scale, _ => 0,
    };

    public static int Scale(SqlType t) => t.Kind switch
    {
        SqlTypeKind.Decimal => t.Scale, SqlTypeKind.Money or SqlTypeKind.SmallMoney => 4, SqlTypeKind.DateTime => 3,
        SqlTypeKind.DateTime2 or SqlTypeKind.Time or SqlTypeKind.DateTimeOffset => t.Scale, _ => 0,
    };

    // ---- rules ----
    /// <summary>Data type precedence (higher wins).</summary>
    public static int Precedence(SqlType? t) => t == null ? -1 : t.Kind switch
    {
        SqlTypeKind.DateTimeOffset => 30, SqlTypeKind.DateTime2 => 29, SqlTypeKind.DateTime => 28, SqlTypeKind.SmallDateTime => 27,
        SqlTypeKind.Date => 26, SqlTypeKind.Time => 25, SqlTypeKind.Float => 24, SqlTypeKind.Real => 23, SqlTypeKind.Decimal => 22,
        SqlTypeKind.Money => 21, SqlTypeKind.SmallMoney => 20, SqlTypeKind.BigInt => 19, SqlTypeKind.Int => 18, SqlTypeKind.SmallInt => 17,
        SqlTypeKind.TinyInt => 16, SqlTypeKind.Bit => 15, SqlTypeKind.NText => 14, SqlTypeKind.Text => 13, SqlTypeKind.Image => 12,
        SqlTypeKind.UniqueIdentifier => 10, SqlTypeKind.NVarChar => 9, SqlTypeKind.NChar => 8, SqlTypeKind.VarChar => 7, SqlTypeKind.Char => 6,
        SqlTypeKind.VarBinary => 5, SqlTypeKind.Binary => 4, _ => 0,
    };

    /// <summary>Precision/scale of an exact numeric seen as decimal.</summary>
    public static (int p, int s) AsDecimal(SqlType t) => t.Kind switch
    {
        SqlTypeKind.Decimal => (t.Precision, t.Scale), SqlTypeKind.Int => (10, 0), SqlTypeKind.BigInt => (19, 0), SqlTypeKind.SmallInt => (5, 0),
        SqlTypeKind.TinyInt => (3, 0), SqlTypeKind.Bit => (1, 0), SqlTypeKind.Money => (19, 4), SqlTypeKind.SmallMoney => (10, 4), _ => (18, 0),
    };

    static SqlType Dec(int p, int s)
    {
        if (p > 38) { int intDigits = p - s; s = Math.Max(38 - intDigits, Math.Min(s, 6)); p = 38; }
        return SqlType.Decimal((byte)p, (byte)Math.Max(0, s));
    }

    /// <summary>The higher-precedence type of two (COALESCE, CASE, UNION, comparisons); decimals and strings widened.</summary>
    public static SqlType? Combine(SqlType? a, SqlType? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        if (a.Kind == SqlTypeKind.Decimal && b.IsExactNumeric() || b.Kind == SqlTypeKind.Decimal && a.IsExactNumeric())
        {
            var (p1, s1) = AsDecimal(a); var (p2, s2) = AsDecimal(b);
            int s = Math.Max(s1, s2); return Dec(Math.Max(p1 - s1, p2 - s2) + s, s);
        }
        if (a.IsString() && b.IsString())
        {
            bool uni = a.IsUnicode() || b.IsUnicode();
            int len = a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length);
            bool fixedLen = a.Kind is SqlTypeKind.Char or SqlTypeKind.NChar && b.Kind is SqlTypeKind.Char or SqlTypeKind.NChar && a.Length == b.Length;
            return new SqlType(fixedLen ? (uni ? SqlTypeKind.NChar : SqlTypeKind.Char) : uni ? SqlTypeKind.NVarChar : SqlTypeKind.VarChar, len);
        }
        if (a.IsBinary() && b.IsBinary()) return new SqlType(SqlTypeKind.VarBinary, a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length));
        return Precedence(a) >= Precedence(b) ? a : b;
    }

    /// <summary>Result type of + - * / % on two operands (string + is concatenation).</summary>
    public static SqlType? Arithmetic(char op, SqlType? a, SqlType? b)
    {
        if (a == null && b == null) return SqlType.Int;
        if (op == '+' && (a.IsString() || b.IsString()) && !(a.IsDateTime() || b.IsDateTime() || a.IsNumeric() && !b.IsString() || b.IsNumeric() && !a.IsString()))
        {
            if (a == null || b == null || a.IsString() && b.IsString())
            {
                var x = a ?? b!; var y = b ?? a!;
                bool uni = x.IsUnicode() || y.IsUnicode();
                int len = x.Length < 0 || y.Length < 0 ? -1 : Math.Min(x.Length + y.Length, uni ? 4000 : 8000);
                if (x.Length >= 0 && y.Length >= 0 && x.Length + y.Length > (uni ? 4000 : 8000)) len = -1;
                return new SqlType(uni ? SqlTypeKind.NVarChar : SqlTypeKind.VarChar, len);
            }
        }
        if (a == null) a = b; if (b == null) b = a;
        if (a!.IsDateTime() || b!.IsDateTime()) return a.IsDateTime() ? a : b;
        if (a.IsString()) a = b!.IsNumeric() ? b : SqlType.Int;
        if (b!.IsString()) b = a.IsNumeric() ? a : SqlType.Int;
        // Here real combined with real yields float. SQL Server keeps real as the result when both
        // operands are real.
        if (a.Kind is SqlTypeKind.Float or SqlTypeKind.Real || b.Kind is SqlTypeKind.Float or SqlTypeKind.Real) return SqlType.Float;
        if (a.Kind == SqlTypeKind.Decimal || b.Kind == SqlTypeKind.Decimal)
        {
            var (p1, s1) = AsDecimal(a); var (p2, s2) = AsDecimal(b);
            switch (op)
            {
                case '+': case '-': { int s = Math.Max(s1, s2); return Dec(Math.Max(p1 - s1, p2 - s2) + s + 1, s); }
                case '*': return Dec(p1 + p2 + 1, s1 + s2);
                case '/': { int s = Math.Max(6, s1 + p2 + 1); return Dec(p1 - s1 + s2 + s, s); }
                default: { int s = Math.Max(s1, s2); return Dec(Math.Min(p1 - s1, p2 - s2) + s, s); }
            }
        }
        if (a.Kind is SqlTypeKind.Money or SqlTypeKind.SmallMoney || b.Kind is SqlTypeKind.Money or SqlTypeKind.SmallMoney) return Money;
        if (a.Kind == SqlTypeKind.BigInt || b.Kind == SqlTypeKind.BigInt) return SqlType.BigInt;
        if (a.Kind == SqlTypeKind.Int || b.Kind == SqlTypeKind.Int) return SqlType.Int;
        if (a.Kind == SqlTypeKind.SmallInt || b.Kind == SqlTypeKind.SmallInt) return SmallInt;
        if (a.Kind == SqlTypeKind.TinyInt || b.Kind == SqlTypeKind.TinyInt) return TinyInt;
        if (a.Kind == SqlTypeKind.Bit && b.Kind == SqlTypeKind.Bit) return SqlType.Bit;
        return SqlType.Int;
    }

    /// <summary>
    /// Bit is summed as int here. SQL Server rejects SUM and AVG on a bit operand with an error.
    /// AvgType falls back to this method for bit too, so it also returns int.
    /// </summary>
    public static SqlType? SumType(SqlType? t) => t?.Kind switch
    {
        null => SqlType.Int,
        SqlTypeKind.Int or SqlTypeKind.SmallInt or SqlTypeKind.TinyInt or SqlTypeKind.Bit => SqlType.Int,
        SqlTypeKind.BigInt => SqlType.BigInt,
        SqlTypeKind.Decimal => SqlType.Decimal(38, t.Scale),
        SqlTypeKind.Money or SqlTypeKind.SmallMoney => Money,
        _ => SqlType.Float,
    };

    public static SqlType? AvgType(SqlType? t) => t?.Kind switch
    {
        SqlTypeKind.Decimal => SqlType.Decimal(38, (byte)Math.Max(6, (int)t.Scale)),
        _ => SumType(t),
    };

    /// <summary>The type a string literal gets.</summary>
    public static SqlType Literal(string s, bool unicode) => new(unicode ? SqlTypeKind.NVarChar : SqlTypeKind.VarChar, Math.Max(1, s.Length));

    // ---- values ----
    /// <summary>A CLR value (parameter, bulk row) in its SQLite storage form.</summary>
    public static object? ToStorage(object? v) => v switch
    {
        null or DBNull => null,
        bool b => b ? 1L : 0L,
        byte or sbyte or short or ushort or int or uint or long => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        ulong u => (long)u,
        decimal d => (double)d,
        double or float => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString(DateFormat, CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString(DateFormat + " zzz", CultureInfo.InvariantCulture),
        TimeSpan ts => TimeText(ts),
        System.Guid g => g.ToString("D").ToUpperInvariant(),
        char c => c.ToString(),
        string or byte[] => v,
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    public static string TimeText(TimeSpan ts) => new DateTime(ts.Ticks % TimeSpan.TicksPerDay).ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    /// <summary>A stored value as the CLR value of the SQL Server type t (t null: the value's natural type).</summary>
    public static object? FromStorage(object? v, SqlType? t)
    {
        if (v == null || v is DBNull) return null;
        if (t == null) return v switch { long l => l is >= int.MinValue and <= int.MaxValue ? (int)l : l, _ => v };
        try
        {
            switch (t.Kind)
            {
                case SqlTypeKind.Int: return checked((int)ToLong(v));
                case SqlTypeKind.BigInt: return ToLong(v);
                case SqlTypeKind.SmallInt: return checked((short)ToLong(v));
                case SqlTypeKind.TinyInt: return checked((byte)ToLong(v));
                case SqlTypeKind.Bit: return v is string bs ? ParseBit(bs) : ToDouble(v) != 0;
                case SqlTypeKind.Decimal: return RoundDec(ToDecimal(v), t.Scale);
                case SqlTypeKind.Money: case SqlTypeKind.SmallMoney: return RoundDec(ToDecimal(v), 4);
                case SqlTypeKind.Float: return ToDouble(v);
                case SqlTypeKind.Real: return (float)ToDouble(v);
                case SqlTypeKind.Date: return ToDateTime(v).Date;
                case SqlTypeKind.DateTime: case SqlTypeKind.SmallDateTime: case SqlTypeKind.DateTime2: return ToDateTime(v);
                case SqlTypeKind.Time: return ToDateTime(v is string ts && ts.Length <= 16 && ts.Contains(':') && !ts.Contains('-') ? "1900-01-01 " + ts : v).TimeOfDay;
                case SqlTypeKind.DateTimeOffset:
                    return v is string os ? DateTimeOffset.Parse(os, CultureInfo.InvariantCulture) : new DateTimeOffset(ToDateTime(v));
                case SqlTypeKind.UniqueIdentifier: return v is byte[] gb ? new System.Guid(gb) : System.Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                case SqlTypeKind.VarBinary: case SqlTypeKind.Binary: case SqlTypeKind.Image:
                    return v is byte[] bytes ? bytes : v is string str ? (t.IsUnicode() ? Encoding.Unicode.GetBytes(str) : Encoding.Latin1.GetBytes(str)) : BitConverter.GetBytes(ToLong(v)).Reverse().ToArray();
                case SqlTypeKind.Char: case SqlTypeKind.NChar:
                    { var s = ToText(v, null); return t.Length > 0 && s.Length < t.Length ? s.PadRight(t.Length) : s; }
                default: return ToText(v, null);
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            throw new SqlEngineException(e is OverflowException ? 8115 : 245,
                e is OverflowException ? $"Arithmetic overflow error converting expression to data type {ToText(t)}."
                : $"Conversion failed when converting the value '{v}' to data type {ToText(t)}.");
        }
    }

    public static decimal RoundDec(decimal d, int scale)
    {
        d = Math.Round(d, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
        // give the value exactly the declared scale (1.5 -> 1.50) as SQL Server sends it
        return scale is > 0 and <= 28 ? decimal.Parse(d.ToString("F" + scale, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) : d;
    }

    public static bool ParseBit(string s)
    {
        s = s.Trim();
        if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        return decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) != 0;
    }

    public static long ToLong(object v) => v switch
    {
        long l => l,
        double d => checked((long)Math.Truncate(d)),
        string s => long.Parse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture),
        byte[] b => b.Aggregate(0L, (acc, x) => (acc << 8) | x),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture),
    };

    public static double ToDouble(object v) => v switch
    {
        long l => l,
        double d => d,
        string s => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
        _ => Convert.ToDouble(v, CultureInfo.InvariantCulture),
    };

    /// <summary>double -> decimal through 15 significant digits, which gives back the decimal that was stored.</summary>
    public static decimal ToDecimal(object v) => v switch
    {
        long l => l,
        double d => double.IsFinite(d) ? (decimal)d : throw new OverflowException(),
        string s => decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture),
    };

    static readonly string[] DateFormats =
    {
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm",
        "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFFFFFF", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy",
        "dd.MM.yyyy.", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", "MM/dd/yyyy", "M/d/yyyy", "MM/dd/yyyy HH:mm:ss", "HH:mm:ss.FFFFFFF", "HH:mm:ss", "HH:mm",
    };

    public static DateTime ToDateTime(object v)
    {
        if (v is string s)
        {
            s = s.Trim();
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AllowWhiteSpaces, out var d))
                return d.Year == 1 && d.Month == 1 && d.Day == 1 && s.Length <= 16 && !s.Contains('-') && s.Contains(':') ? new DateTime(1900, 1, 1) + d.TimeOfDay : d;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            throw new FormatException();
        }
        if (v is long l) return new DateTime(1900, 1, 1).AddDays(l);
        if (v is double dd) return new DateTime(1900, 1, 1).AddDays(dd);
        throw new FormatException();
    }

    public static string ToText(object v, SqlType? from) => v switch
    {
        string s => s,
        long l => from?.Kind == SqlTypeKind.Bit ? (l != 0 ? "1" : "0") : from.IsDecimalLike() ? FormatDecimal(l, from!) : l.ToString(CultureInfo.InvariantCulture),
        double d => from.IsDecimalLike() ? FormatDecimal(ToDecimal(d), from!) : from.IsExactNumeric() ? ((long)d).ToString(CultureInfo.InvariantCulture) : FormatFloat(d),
        byte[] b => "0x" + Convert.ToHexString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    static string FormatDecimal(decimal d, SqlType t)
    {
        int scale = Scale(t); if (t.Kind != SqlTypeKind.Decimal) scale = 2; // money style 0: two decimals
        return Math.Round(d, scale, MidpointRounding.AwayFromZero).ToString("F" + scale, CultureInfo.InvariantCulture);
    }

    static string FormatFloat(double d)
    {
        if (d == Math.Floor(d) && Math.Abs(d) < 1e6) return ((long)d).ToString(CultureInfo.InvariantCulture);
        var s = d.ToString("G6", CultureInfo.InvariantCulture);
        if (s.Contains('E')) { var parts = s.Split('E'); int exp = int.Parse(parts[1], CultureInfo.InvariantCulture); s = parts[0] + "e" + (exp < 0 ? "-" : "+") + Math.Abs(exp).ToString("000"); }
        return s;
    }

    static readonly string[] Months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    /// <summary>CONVERT(varchar, date, style) for the styles this code base uses and the common ones.</summary>
    public static string FormatDate(DateTime d, SqlType from, int style)
    {
        var ci = CultureInfo.InvariantCulture;
        switch (style)
        {
            case 104: case 4: return d.ToString(style == 4 ? "dd.MM.yy" : "dd.MM.yyyy", ci);
            case 103: case 3: return d.ToString(style == 3 ? "dd/MM/yy" : "dd/MM/yyyy", ci);
            case 101: case 1: return d.ToString(style == 1 ? "MM/dd/yy" : "MM/dd/yyyy", ci);
            case 105: return d.ToString("dd-MM-yyyy", ci);
            case 112: return d.ToString("yyyyMMdd", ci);
            case 23: return d.ToString("yyyy-MM-dd", ci);
            case 108: case 8: return d.ToString("HH:mm:ss", ci);
            case 120: case 20: return d.ToString("yyyy-MM-dd HH:mm:ss", ci);
            case 121: case 21: case 126: case 127:
                // Styles 126 and 127 always write the millisecond fraction here. For datetime, SQL
                // Server leaves out the fraction when the milliseconds are zero: a value at
                // exactly 18:26:20.000 comes out as 18:26:20 there and as 18:26:20.000 here.
                return from.Kind is SqlTypeKind.DateTime2 ? d.ToString(style >= 126 ? "yyyy-MM-ddTHH:mm:ss.fffffff" : "yyyy-MM-dd HH:mm:ss.fffffff", ci)
                    : d.ToString(style >= 126 ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss.fff", ci);
        }
        switch (from.Kind)
        {
            case SqlTypeKind.Date: return d.ToString("yyyy-MM-dd", ci);
            // The format always has at least one f, so time(0) gives one fraction digit here. For
            // example, 10:00 comes out as "10:00:00.0". TrimEnd only removes a bare dot, which
            // never occurs. SQL Server writes "10:00:00" for time(0).
            case SqlTypeKind.Time: return d.ToString("HH:mm:ss." + new string('f', Math.Max(1, (int)from.Scale)), ci).TrimEnd('.');
            case SqlTypeKind.DateTime2: return from.Scale == 0 ? d.ToString("yyyy-MM-dd HH:mm:ss", ci) : d.ToString("yyyy-MM-dd HH:mm:ss." + new string('f', from.Scale), ci);
            // Datetimeoffset reaches this branch and gets the "mon dd yyyy hh:miAM" form with no
            // offset. SQL Server's default text for datetimeoffset is year-month-day with the full
            // fraction and the offset.
            default:
                int h = d.Hour % 12; if (h == 0) h = 12;
                return $"{Months[d.Month - 1]} {d.Day,2} {d.Year} {h,2}:{d.Minute:00}{(d.Hour < 12 ? "AM" : "PM")}";
        }
    }

    /// <summary>CAST/CONVERT: a stored value of type from as the stored value of type to.</summary>
    public static object? Convert_(object? v, SqlType? from, SqlType to, int style = 0)
    {
        if (v == null) return null;
        try
        {
            switch (to.Kind)
            {
                case SqlTypeKind.Int: case SqlTypeKind.BigInt: case SqlTypeKind.SmallInt: case SqlTypeKind.TinyInt:
                    {
                        long l;
                        if (v is string s)
                        {
                            s = s.Trim();
                            if (s.Length == 0) l = 0;
                            else if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                                throw new SqlEngineException(245, $"Conversion failed when converting the {(from.IsUnicode() ? "nvarchar" : "varchar")} value '{s}' to data type {Name(to.Kind)}.");
                        }
                        else l = ToLong(v);
                        (long lo, long hi) = to.Kind switch { SqlTypeKind.Int => (int.MinValue, int.MaxValue), SqlTypeKind.SmallInt => (short.MinValue, short.MaxValue), SqlTypeKind.TinyInt => (0, 255), _ => (long.MinValue, long.MaxValue) };
                        if (l < lo || l > hi) throw new SqlEngineException(8115, $"Arithmetic overflow error converting expression to data type {Name(to.Kind)}.");
                        return l;
                    }
                case SqlTypeKind.Bit: return v is string bs ? (ParseBit(bs) ? 1L : 0L) : ToDouble(v) != 0 ? 1L : 0L;
                case SqlTypeKind.Decimal: case SqlTypeKind.Money: case SqlTypeKind.SmallMoney:
                    {
                        if (v is string s && s.Trim().Length == 0) throw new SqlEngineException(8114, $"Error converting data type varchar to {Name(to.Kind)}.");
                        decimal d;
                        try { d = ToDecimal(v); } catch (FormatException) { throw new SqlEngineException(8114, $"Error converting data type {(from.IsUnicode() ? "nvarchar" : "varchar")} to {Name(to.Kind)}."); }
                        d = Math.Round(d, Scale(to), MidpointRounding.AwayFromZero);
                        if (to.Kind == SqlTypeKind.Decimal && Math.Abs(d) >= (decimal)Math.Pow(10, to.Precision - to.Scale))
                            throw new SqlEngineException(8115, $"Arithmetic overflow error converting {(from?.Kind == SqlTypeKind.Decimal ? "numeric" : from.IsString() ? "varchar" : Name(from?.Kind ?? SqlTypeKind.Int))} to data type numeric.");
                        return d == Math.Truncate(d) && Math.Abs(d) < long.MaxValue ? (object)(double)d : (double)d;
                    }
                case SqlTypeKind.Float: case SqlTypeKind.Real:
                    try { return ToDouble(v); } catch (FormatException) { throw new SqlEngineException(8114, $"Error converting data type varchar to float."); }
                case SqlTypeKind.Date: case SqlTypeKind.DateTime: case SqlTypeKind.SmallDateTime: case SqlTypeKind.DateTime2:
                    {
                        DateTime d;
                        if (v is string s && style is 104 or 103 or 105 && DateTime.TryParseExact(s.Trim(), new[] { "dd.MM.yyyy", "dd/MM/yyyy", "dd-MM-yyyy", "d.M.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d0)) d = d0;
                        else
                        {
                            try { d = from?.Kind == SqlTypeKind.Time && v is string tt ? new DateTime(1900, 1, 1) + ToDateTime("1900-01-01 " + tt).TimeOfDay : ToDateTime(v); }
                            catch (FormatException) { throw new SqlEngineException(241, "Conversion failed when converting date and/or time from character string."); }
                        }
                        // The datetime branch two lines down cuts the value to whole milliseconds.
                        // SQL Server rounds datetime to steps of .000, .003 or .007 seconds. The
                        // smalldatetime branch rounds up from 30 whole seconds. SQL Server already
                        // rounds up from 29.999 seconds.
                        if (to.Kind == SqlTypeKind.Date) d = d.Date;
                        else if (to.Kind == SqlTypeKind.SmallDateTime) d = new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0).AddMinutes(d.Second >= 30 ? 1 : 0);
                        else if (to.Kind == SqlTypeKind.DateTime) d = new DateTime(d.Ticks - d.Ticks % TimeSpan.TicksPerMillisecond);
                        return d.ToString(DateFormat, CultureInfo.InvariantCulture);
                    }
                case SqlTypeKind.Time:
                    {
                        var d = v is string ts && !ts.Contains('-') ? ToDateTime("1900-01-01 " + ts.Trim()) : ToDateTime(v);
                        return TimeText(d.TimeOfDay);
                    }
                case SqlTypeKind.DateTimeOffset:
                    return v is string os && DateTimeOffset.TryParse(os, CultureInfo.InvariantCulture, DateTimeStyles.None, out var o)
                        ? o.ToString(DateFormat + " zzz", CultureInfo.InvariantCulture) : ToDateTime(v).ToString(DateFormat + " +00:00", CultureInfo.InvariantCulture);
                case SqlTypeKind.UniqueIdentifier:
                    return v is byte[] gb ? new System.Guid(gb).ToString("D").ToUpperInvariant() : System.Guid.Parse(ToText(v, from).Trim()).ToString("D").ToUpperInvariant();
                case SqlTypeKind.VarBinary: case SqlTypeKind.Binary: case SqlTypeKind.Image:
                    {
                        byte[] bb = v is byte[] b0 ? b0 : v is string str ? (from.IsUnicode() ? Encoding.Unicode.GetBytes(str) : Encoding.Latin1.GetBytes(str))
                            : BitConverter.GetBytes(ToLong(v)).Reverse().Skip(from?.Kind switch { SqlTypeKind.Int => 4, SqlTypeKind.SmallInt => 6, SqlTypeKind.TinyInt or SqlTypeKind.Bit => 7, _ => 0 }).ToArray();
                        // The bytes are never padded, and a long value keeps its leftmost bytes.
                        // SQL Server pads binary(n) with zero bytes up to n. For a non-string
                        // source it also pads or truncates on the left. For example, int 256 to
                        // binary(2): the reversed bytes 00 00 00 00 00 00 01 00 skip 4 to give 00
                        // 00 01 00. Cutting those to 2 gives 0x0000 here, while SQL Server gives
                        // 0x0100.
                        return to.Length > 0 && bb.Length > to.Length ? bb[..to.Length] : bb;
                    }
                default:
                    {
                        string s = from.IsDateTime() && v is string ds ? FormatDate(from!.Kind == SqlTypeKind.Time ? ToDateTime("1900-01-01 " + ds) : ToDateTime(ds), from, style)
                            : from?.Kind is SqlTypeKind.Float or SqlTypeKind.Real && v is long fl ? fl.ToString(CultureInfo.InvariantCulture)
                            : v is byte[] sb && to.IsString() ? (to.IsUnicode() ? Encoding.Unicode.GetString(sb) : Encoding.Latin1.GetString(sb))
                            : ToText(v, from);
                        if (to.Length > 0 && s.Length > to.Length)
                        {
                            // Here any numeric source that is too long raises 8115. When SQL
                            // Server converts int, smallint or tinyint to a char or varchar that
                            // is too short, it returns '*' instead of an error. For example, 123
                            // to varchar(2) gives '*' there. SQL Server raises the error for
                            // decimal and money sources and for nchar and nvarchar targets.
                            if (from.IsNumeric() && !from.IsString()) throw new SqlEngineException(8115, $"Arithmetic overflow error converting expression to data type {Name(to.Kind)}.");
                            s = s[..to.Length];
                        }
                        return s;
                    }
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            throw new SqlEngineException(245, $"Conversion failed when converting the value '{v}' to data type {Name(to.Kind)}.");
        }
    }
}
