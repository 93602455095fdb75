// Stand-in for Microsoft SQL Server (not part of the product): SQLite functions that give T-SQL built-ins their
// SQL Server behaviour (conversions, dates, case-insensitive string functions and LIKE, exact rounding, divide-by-
// zero errors, metadata functions). Errors carry "[ss:number]" so the session reports SQL Server's error number.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn.Engine;

/// <summary>
/// Registers the SQLite functions named ss_* and a replacement LIKE on a connection. Each callback
/// is wrapped so that SQLite nulls arrive as null and a null result goes back as DBNull. Engine
/// errors become a FunctionError whose message starts with the SQL Server error number in brackets.
/// </summary>
sealed class FunctionError(int number, string message) : Exception($"[ss:{number}] {message}");

static class Functions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static object? N(object? v) => v is DBNull ? null : v;
    static string? S(object? v) => N(v) switch { null => null, string s => s, var o => SqlTypes.ToText(o, null) };
    static long L(object? v) => SqlTypes.ToLong(N(v)!);
    static double D(object? v) => SqlTypes.ToDouble(N(v)!);
    static SqlType? T(object? v) => S(v) is { Length: > 0 } s ? SqlTypes.Parse(s) : null;
    static DateTime Date(object? v)
    {
        try { return SqlTypes.ToDateTime(N(v)!); }
        catch (FormatException) { throw new FunctionError(241, "Conversion failed when converting date and/or time from character string."); }
    }
    static string DateText(DateTime d) => d.ToString(SqlTypes.DateFormat, Inv);

    static void F(SqliteConnection c, string name, Func<object?[], object?> f, bool deterministic = true) =>
        c.CreateFunction(name, (Func<object?[], object?>)(args => Wrap(() => f(args.Select(N).ToArray()))), deterministic);

    static object? Wrap(Func<object?> f)
    {
        try { return f() ?? DBNull.Value; }
        catch (SqlEngineException e) { throw new FunctionError(e.Number, e.Message); }
    }

    public static void Register(SqliteConnection c, Session s)
    {
        // ---- conversion
        F(c, "ss_cast", a => SqlTypes.Convert_(a[0], T(a[3]), T(a[1])!, a[2] == null ? 0 : (int)L(a[2])));
        F(c, "ss_trycast", a =>
        {
            try { return SqlTypes.Convert_(a[0], T(a[3]), T(a[1])!, a[2] == null ? 0 : (int)L(a[2])); }
            catch (Exception e) when (e is SqlEngineException or FormatException or OverflowException) { return null; }
        });
        F(c, "ss_json", a =>
        {
            if (a[0] == null) return null;
            var t = T(a[1]);
            if (t == null) return a[0];
            if (t.IsDateTime()) return SqlTypes.ToDateTime(a[0]!).ToString(t.Kind == SqlTypeKind.Date ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss.FFFFFFF", Inv).TrimEnd('.');
            if (t.IsDecimalLike()) return (double)SqlTypes.RoundDec(SqlTypes.ToDecimal(a[0]!), SqlTypes.Scale(t));
            if (t.IsBinary()) return a[0] is byte[] b ? Convert.ToBase64String(b) : a[0];
            return a[0];
        });

        // ---- arithmetic
        F(c, "ss_idiv", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            if (D(a[1]) == 0) throw new FunctionError(8134, "Divide by zero error encountered.");
            return a[0] is long x && a[1] is long y ? x / y : (object)(long)Math.Truncate(D(a[0]) / D(a[1]));
        });
        F(c, "ss_div", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            double y = D(a[1]);
            if (y == 0) throw new FunctionError(8134, "Divide by zero error encountered.");
            return D(a[0]) / y;
        });
        F(c, "ss_mod", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            if (D(a[1]) == 0) throw new FunctionError(8134, "Divide by zero error encountered.");
            return a[0] is long x && a[1] is long y ? x % y : (object)(D(a[0]) % D(a[1]));
        });
        F(c, "ss_round", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            int n = (int)L(a[1]); bool trunc = a.Length > 2 && a[2] != null && L(a[2]) != 0;
            if (a[0] is long l)
            {
                if (n >= 0) return l;
                long p = (long)Math.Pow(10, -n);
                return trunc ? l / p * p : (long)Math.Round((decimal)l / p, MidpointRounding.AwayFromZero) * p;
            }
            double d = D(a[0]);
            if (!double.IsFinite(d) || Math.Abs(d) > 7e27) return d;
            decimal m = (decimal)d;
            if (n >= 0)
                return (double)(trunc ? Math.Truncate(m * Pow10(n)) / Pow10(n) : Math.Round(m, Math.Min(n, 28), MidpointRounding.AwayFromZero));
            decimal q = Pow10(-n);
            return (double)((trunc ? Math.Truncate(m / q) : Math.Round(m / q, MidpointRounding.AwayFromZero)) * q);
        });
        F(c, "ss_floor", a => a[0] switch { null => null, long l => l, var v => Math.Floor(D(v)) });
        F(c, "ss_ceiling", a => a[0] switch { null => null, long l => l, var v => Math.Ceiling(D(v)) });
        // log, log10, asin and acos of an argument outside their domain give NaN or infinity here.
        // SQL Server raises error 3623 for these, which this stub does only for a negative sqrt.
        F(c, "ss_math", a =>
        {
            if (a.Skip(1).Any(x => x == null)) return null;
            double x = D(a[1]);
            return S(a[0]) switch
            {
                "sqrt" => x < 0 ? throw new FunctionError(3623, "An invalid floating point operation occurred.") : Math.Sqrt(x),
                "exp" => Math.Exp(x), "log" => a.Length > 2 ? Math.Log(x, D(a[2])) : Math.Log(x), "log10" => Math.Log10(x),
                "sin" => Math.Sin(x), "cos" => Math.Cos(x), "tan" => Math.Tan(x), "atan" => Math.Atan(x), "asin" => Math.Asin(x), "acos" => Math.Acos(x),
                "power" => a[1] is long b && a[2] is long e && e >= 0 ? (object)(long)Math.Pow(b, e) : Math.Pow(x, D(a[2])),
                _ => null,
            };
        });
        F(c, "ss_isnumeric", a => a[0] switch
        {
            null => 0L, long or double => 1L,
            var v => double.TryParse(S(v)!.Trim().TrimStart('$'), NumberStyles.Float | NumberStyles.AllowThousands, Inv, out _) ? 1L : 0L,
        });
        F(c, "ss_error", a => (L(a[0])) switch
        {
            512 => throw new FunctionError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression."),
            var n => throw new FunctionError((int)n, S(a.ElementAtOrDefault(1)) ?? "Error."),
        }, deterministic: false);
        F(c, "ss_newid", _ => Guid.NewGuid().ToString("D").ToUpperInvariant(), deterministic: false);
        // This uses its own hash over the upper-cased, joined text, so its values need not match
        // SQL Server's CHECKSUM.
        F(c, "ss_checksum", a => (long)string.Join("\u0001", a.Select(x => S(x) ?? "")).ToUpperInvariant().Aggregate(17, (h, ch) => unchecked(h * 31 + ch)));

        // ---- date and time
        F(c, "ss_now", a => (L(a[0])) switch
        {
            0 => DateText(new DateTime(DateTime.Now.Ticks - DateTime.Now.Ticks % TimeSpan.TicksPerMillisecond)),
            1 => DateText(DateTime.Now),
            2 => DateText(DateTime.UtcNow),
            3 => DateText(new DateTime(DateTime.UtcNow.Ticks - DateTime.UtcNow.Ticks % TimeSpan.TicksPerMillisecond)),
            _ => DateTimeOffset.Now.ToString(SqlTypes.DateFormat + " zzz", Inv),
        }, deterministic: false);
        F(c, "ss_dateadd", a =>
        {
            if (a[1] == null || a[2] == null) return null;
            var d = Date(a[2]);
            long n = L(a[1] is double dn ? (object)(long)Math.Truncate(dn) : a[1]);
            try
            {
                d = Part(S(a[0])!) switch
                {
                    "year" => d.AddYears((int)n), "quarter" => d.AddMonths((int)n * 3), "month" => d.AddMonths((int)n),
                    "day" => d.AddDays(n), "week" => d.AddDays(7 * n), "hour" => d.AddHours(n), "minute" => d.AddMinutes(n),
                    "second" => d.AddSeconds(n), "millisecond" => d.AddMilliseconds(n), "microsecond" => d.AddTicks(n * 10), "nanosecond" => d.AddTicks(n / 100),
                    var p => throw new FunctionError(9810, $"The datepart {p} is not supported by date function dateadd."),
                };
            }
            catch (ArgumentOutOfRangeException) { throw new FunctionError(517, "Adding a value to a 'datetime' column caused an overflow."); }
            if (T(a[3])?.Kind == SqlTypeKind.Date) d = d.Date;
            return DateText(d);
        });
        F(c, "ss_datediff", a =>
        {
            if (a[1] == null || a[2] == null) return null;
            DateTime x = Date(a[1]), y = Date(a[2]);
            return Part(S(a[0])!) switch
            {
                "year" => (long)(y.Year - x.Year),
                "quarter" => (long)((y.Year * 4 + (y.Month - 1) / 3) - (x.Year * 4 + (x.Month - 1) / 3)),
                "month" => (long)((y.Year * 12 + y.Month) - (x.Year * 12 + x.Month)),
                "day" => (long)(y.Date - x.Date).TotalDays,
                "week" => (long)(Math.Floor((y.Date - new DateTime(1899, 12, 31)).TotalDays / 7) - Math.Floor((x.Date - new DateTime(1899, 12, 31)).TotalDays / 7)),
                "hour" => y.Ticks / TimeSpan.TicksPerHour - x.Ticks / TimeSpan.TicksPerHour,
                "minute" => y.Ticks / TimeSpan.TicksPerMinute - x.Ticks / TimeSpan.TicksPerMinute,
                "second" => y.Ticks / TimeSpan.TicksPerSecond - x.Ticks / TimeSpan.TicksPerSecond,
                "millisecond" => y.Ticks / TimeSpan.TicksPerMillisecond - x.Ticks / TimeSpan.TicksPerMillisecond,
                "microsecond" => (y.Ticks - x.Ticks) / 10,
                var p => throw new FunctionError(9810, $"The datepart {p} is not supported by date function datediff."),
            };
        });
        F(c, "ss_datepart", a => a[1] == null ? null : DatePart(S(a[0])!, Date(a[1])));
        // Month and weekday names always come from the invariant culture, so they are English; in
        // SQL Server they follow the session language.
        F(c, "ss_datename", a =>
        {
            if (a[1] == null) return null;
            var d = Date(a[1]);
            return S(a[0])!.ToLowerInvariant() switch
            {
                "month" or "mm" or "m" => d.ToString("MMMM", Inv), "weekday" or "dw" or "w" => d.ToString("dddd", Inv),
                var p => Convert.ToString(DatePart(p, d), Inv),
            };
        });
        F(c, "ss_datefromparts", a =>
        {
            if (a.Any(x => x == null)) return null;
            try { return DateText(new DateTime((int)L(a[0]), (int)L(a[1]), (int)L(a[2]))); }
            catch (ArgumentOutOfRangeException) { throw new FunctionError(289, "Cannot construct data type date, some of the arguments have values which are not valid."); }
        });
        F(c, "ss_eomonth", a =>
        {
            if (a[0] == null) return null;
            var d = Date(a[0]).Date;
            if (a.Length > 1 && a[1] != null) d = d.AddMonths((int)L(a[1]));
            return DateText(new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)));
        });
        F(c, "ss_isdate", a =>
        {
            if (a[0] is not string str) return 0L;
            try { SqlTypes.ToDateTime(str); return 1L; } catch (FormatException) { return 0L; }
        });

        // ---- strings (case-insensitive where the collation makes them so)
        F(c, "ss_left", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            var str = S(a[0])!; long n = L(a[1]);
            if (n < 0) throw new FunctionError(536, "Invalid length parameter passed to the left function.");
            return n >= str.Length ? str : str[..(int)n];
        });
        F(c, "ss_right", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            var str = S(a[0])!; long n = L(a[1]);
            if (n < 0) throw new FunctionError(536, "Invalid length parameter passed to the right function.");
            return n >= str.Length ? str : str[^(int)n..];
        });
        F(c, "ss_substring", a =>
        {
            if (a[0] == null || a[1] == null || a[2] == null) return null;
            long start = L(a[1]), len = L(a[2]);
            if (len < 0) throw new FunctionError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
            if (a[0] is byte[] b)
            {
                long bs = Math.Max(start, 1), be = Math.Min(start + len, b.Length + 1);
                return be <= bs ? Array.Empty<byte>() : b[(int)(bs - 1)..(int)(be - 1)];
            }
            var str = S(a[0])!;
            long from = Math.Max(start, 1), to = Math.Min(start + len, str.Length + 1);
            return to <= from ? "" : str[(int)(from - 1)..(int)(to - 1)];
        });
        F(c, "ss_upper", a => S(a[0])?.ToUpperInvariant());
        F(c, "ss_lower", a => S(a[0])?.ToLowerInvariant());
        F(c, "ss_reverse", a => S(a[0]) is { } str ? new string(str.Reverse().ToArray()) : null);
        F(c, "ss_replace", a =>
        {
            if (a[0] == null || a[1] == null || a[2] == null) return null;
            var find = S(a[1])!;
            return find.Length == 0 ? S(a[0]) : S(a[0])!.Replace(find, S(a[2]), StringComparison.OrdinalIgnoreCase);
        });
        F(c, "ss_stuff", a =>
        {
            if (a.Take(3).Any(x => x == null)) return null;
            var str = S(a[0])!; int start = (int)L(a[1]), len = (int)L(a[2]);
            if (start < 1 || start > str.Length || len < 0) return null;
            return str[..(start - 1)] + (S(a[3]) ?? "") + str[Math.Min(str.Length, start - 1 + len)..];
        });
        F(c, "ss_replicate", a => a[0] == null || a[1] == null || L(a[1]) < 0 ? null : string.Concat(Enumerable.Repeat(S(a[0]), (int)L(a[1]))));
        F(c, "ss_concat_ws", a => string.Join(S(a[0]) ?? "", a.Skip(1).Where(x => x != null).Select(S)));
        F(c, "ss_len", a => a[0] == null ? null : (long)S(a[0])!.TrimEnd(' ').Length);
        // Any value that is not binary or text counts as 8 bytes, so an int gives 8 here where SQL
        // Server's DATALENGTH gives 4.
        F(c, "ss_datalength", a => a[0] switch
        {
            null => null, byte[] b => (long)b.Length, string str => (long)(str.Length * (L(a[1]) != 0 ? 2 : 1)), long => 8L, _ => 8L,
        });
        F(c, "ss_charindex", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            string find = S(a[0])!, str = S(a[1])!;
            int start = a.Length > 2 && a[2] != null ? Math.Max(1, (int)L(a[2])) : 1;
            if (find.Length == 0 || start > str.Length) return 0L;
            return (long)(SqliteEngine.Compare.IndexOf(str, find, start - 1, CompareOptions.IgnoreCase) + 1);
        });
        F(c, "ss_patindex", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            string pat = S(a[0])!;
            var m = LikeRegex((pat.StartsWith('%') ? "" : "^") + pat.Trim('%'), null, anchored: false).Match(S(a[1])!);
            return m.Success ? (long)(m.Index + 1) : 0L;
        });
        F(c, "ss_str", a =>
        {
            if (a[0] == null) return null;
            int len = a.Length > 1 && a[1] != null ? (int)L(a[1]) : 10, dec = a.Length > 2 && a[2] != null ? Math.Min(16, (int)L(a[2])) : 0;
            var txt = Math.Round((decimal)D(a[0]), dec, MidpointRounding.AwayFromZero).ToString("F" + dec, Inv);
            if (txt.Length > len)
            {
                var whole = Math.Round((decimal)D(a[0]), 0, MidpointRounding.AwayFromZero).ToString("F0", Inv);
                if (whole.Length > len) return new string('*', len);
                txt = Math.Round((decimal)D(a[0]), Math.Max(0, len - whole.Length - 1), MidpointRounding.AwayFromZero).ToString("F" + Math.Max(0, len - whole.Length - 1), Inv);
                if (txt.Length > len) txt = whole;
            }
            return txt.PadLeft(len);
        });
        F(c, "ss_format", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            var t = T(a[3]);
            var v = SqlTypes.FromStorage(a[0], t ?? (a[0] is long ? SqlType.BigInt : a[0] is double ? SqlType.Float : null));
            CultureInfo ci;
            try { ci = a[2] == null ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo(S(a[2])!); }
            catch (CultureNotFoundException) { return null; }
            try { return string.Format(ci, "{0:" + S(a[1]) + "}", v); } catch (FormatException) { return null; }
        });

        // LIKE with SQL Server's patterns ([...] classes) and the case-insensitive collation
        c.CreateFunction<object?, object?, object?>("like", (p, v) => Wrap(() => Like(N(p), N(v), null)), true);
        c.CreateFunction<object?, object?, object?, object?>("like", (p, v, e) => Wrap(() => Like(N(p), N(v), S(N(e)))), true);

        // ---- metadata
        F(c, "ss_objid", a => a[0] == null ? null : (long)Catalog.ObjectId(S(a[0])!));
        F(c, "ss_typeprop", a => TypeProp(S(a[0]), S(a[1])!));
        F(c, "ss_typename", a => a[0] == null ? null : TypeNames.FirstOrDefault(n => TypeProp(n, "user_type_id") is long id && id == L(a[0])));
        F(c, "ss_typeid", a => a[0] == null ? null : TypeProp(S(a[0])!.Trim('[', ']'), "user_type_id"));
        F(c, "ss_indexname", a => S(a[1])!.StartsWith("sqlite_autoindex_", StringComparison.Ordinal) ? s.ConstraintNameOf(S(a[0])!, S(a[1])!, S(a[2])!) : S(a[1]));
        F(c, "ss_filterdef", a =>
        {
            var sql = S(a[0]);
            int w = sql?.LastIndexOf(" WHERE ", StringComparison.OrdinalIgnoreCase) ?? -1;
            if (w < 0) return null;
            var f = Regex.Replace(sql![(w + 7)..].Trim(), "\"([^\"]*)\"", "[$1]");
            return f.StartsWith('(') && f.EndsWith(')') ? f : "(" + f + ")";
        });
        F(c, "ss_dbname", a => a[0] == null ? null : s.Engine.DatabaseName((int)L(a[0])));
        F(c, "ss_dbid", a => a[0] == null ? null : s.Engine.DatabaseId(S(a[0])!) is int id ? (long)id : null);
        F(c, "ss_objectid", a => a[0] == null ? null : s.ObjectIdOf(S(a[0])!, S(a[1])) is int id ? (long)id : null);
        F(c, "ss_objectname", a => a[0] == null ? null : s.ObjectNameOf((int)L(a[0])));
        F(c, "ss_collength", a => a[0] == null || a[1] == null ? null : s.ColLength(S(a[0])!, S(a[1])!) is int n ? (long)n : null);
        F(c, "ss_columnproperty", a => a.Any(x => x == null) ? null : s.ColumnProperty((int)L(a[0]), S(a[1])!, S(a[2])!));
        F(c, "ss_objectproperty", a => a.Any(x => x == null) ? null : s.ObjectProperty((int)L(a[0]), S(a[1])!));
        F(c, "ss_identcurrent", a => a[0] == null ? null : s.IdentCurrent(S(a[0])!));
        // Version, edition, level and collation are fixed values here. Only the server and machine
        // name come from the host.
        F(c, "ss_serverproperty", a => (S(a[0]) ?? "").ToLowerInvariant() switch
        {
            "productversion" => "15.0.2000.5", "productlevel" => "RTM", "edition" => "Developer Edition (64-bit)", "engineedition" => "3",
            "servername" or "machinename" => Environment.MachineName, "collation" => "Croatian_CI_AS", "productmajorversion" => "15", _ => null,
        });
        // These are fixed answers for any database name, even one that does not exist, for which
        // SQL Server's DATABASEPROPERTYEX gives NULL.
        F(c, "ss_databaseproperty", a => (S(a[1]) ?? "").ToLowerInvariant() switch
        {
            "collation" => "Croatian_CI_AS", "status" => "ONLINE", "updateability" => "READ_WRITE", "recovery" => "SIMPLE", _ => null,
        });
    }

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    static string Part(string p) => p.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => "year", "quarter" or "qq" or "q" => "quarter", "month" or "mm" or "m" => "month",
        "dayofyear" or "dy" or "y" or "day" or "dd" or "d" or "weekday" or "dw" or "w" => "day", "week" or "wk" or "ww" => "week",
        "hour" or "hh" => "hour", "minute" or "mi" or "n" => "minute", "second" or "ss" or "s" => "second",
        "millisecond" or "ms" => "millisecond", "microsecond" or "mcs" => "microsecond", "nanosecond" or "ns" => "nanosecond", var x => x,
    };

    static long DatePart(string part, DateTime d) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.Year, "quarter" or "qq" or "q" => (d.Month - 1) / 3 + 1, "month" or "mm" or "m" => d.Month,
        "dayofyear" or "dy" or "y" => d.DayOfYear, "day" or "dd" or "d" => d.Day,
        "week" or "wk" or "ww" => (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1,
        "weekday" or "dw" or "w" => (int)d.DayOfWeek + 1, "hour" or "hh" => d.Hour, "minute" or "mi" or "n" => d.Minute,
        "second" or "ss" or "s" => d.Second, "millisecond" or "ms" => d.Millisecond, "microsecond" or "mcs" => d.Ticks % TimeSpan.TicksPerSecond / 10,
        "nanosecond" or "ns" => d.Ticks % TimeSpan.TicksPerSecond * 100,
        "iso_week" or "isowk" or "isoww" => ISOWeek.GetWeekOfYear(d),
        var p => throw new FunctionError(9810, $"The datepart {p} is not supported by date function datepart."),
    };

    static readonly string[] TypeNames = { "image", "text", "uniqueidentifier", "date", "time", "datetime2", "datetimeoffset", "tinyint", "smallint", "int", "smalldatetime", "real", "money",
        "datetime", "float", "ntext", "bit", "decimal", "numeric", "smallmoney", "bigint", "varbinary", "varchar", "binary", "char", "timestamp", "nvarchar", "nchar", "xml", "sysname" };

    static object? TypeProp(string? decl, string prop)
    {
        if (decl == null) return null;
        string name = decl.Trim().ToLowerInvariant();
        int paren = name.IndexOf('(');
        string baseName = (paren < 0 ? name : name[..paren]).Trim();
        var t = SqlTypes.Parse(decl);
        if (t == null) return null;
        bool isNumeric = baseName == "numeric", isSysname = baseName == "sysname", isTimestamp = baseName is "timestamp" or "rowversion";
        int sysId = isNumeric ? 108 : isTimestamp ? 189 : SqlTypes.SystemTypeId(t.Kind);
        switch (prop)
        {
            case "system_type_id": return (long)sysId;
            case "user_type_id": return isSysname ? 256L : (long)sysId;
            case "max_length": return (long)(isSysname ? 256 : isTimestamp ? 8 : paren < 0 && t.IsString() && !isSysname && t.Kind is not (SqlTypeKind.NText or SqlTypeKind.Text or SqlTypeKind.Xml) ? (t.IsUnicode() ? 8000 : 8000) : SqlTypes.MaxLength(t));
            case "precision": return (long)SqlTypes.Precision(t);
            case "scale": return (long)SqlTypes.Scale(t);
            case "collation_name": return t.IsString() && t.Kind != SqlTypeKind.Xml ? "Croatian_CI_AS" : null;
            case "name": return isNumeric ? "numeric" : isSysname ? "nvarchar" : SqlTypes.Name(t.Kind);
            case "char_length": return t.IsString() ? (object)(long)(t.Length < 0 ? -1 : t.Length) : t.IsBinary() ? (long)t.Length : null;
            case "octet_length": return t.IsString() ? (object)(long)(t.Length < 0 ? -1 : t.IsUnicode() ? t.Length * 2 : t.Length) : t.IsBinary() ? (long)t.Length : null;
            case "numeric_precision": return t.IsNumeric() && t.Kind != SqlTypeKind.Bit ? (long)SqlTypes.Precision(t) : null;
            case "numeric_scale": return t.IsExactNumeric() && t.Kind != SqlTypeKind.Bit ? (long)SqlTypes.Scale(t) : null;
            case "datetime_precision": return t.IsDateTime() ? (long)(t.Kind == SqlTypeKind.Date ? 0 : t.Kind == SqlTypeKind.SmallDateTime ? 0 : SqlTypes.Scale(t)) : null;
        }
        return null;
    }

    static readonly ConcurrentDictionary<(string, string?, bool), Regex> likeCache = new();

    static object? Like(object? pattern, object? value, string? escape)
    {
        if (pattern == null || value == null) return null;
        return LikeRegex(S(pattern)!, escape, anchored: true).IsMatch(S(value)!) ? 1L : 0L;
    }

    /// <summary>A T-SQL LIKE pattern (%, _, [set], [^set], ESCAPE) as a case-insensitive regular expression.</summary>
    static Regex LikeRegex(string pattern, string? escape, bool anchored) => likeCache.GetOrAdd((pattern, escape, anchored), k =>
    {
        var (p, e, anch) = k;
        char esc = string.IsNullOrEmpty(e) ? '\0' : e[0];
        var sb = new StringBuilder(anch ? "^" : "");
        for (int i = 0; i < p.Length; i++)
        {
            char ch = p[i];
            if (esc != '\0' && ch == esc && i + 1 < p.Length) { sb.Append(Regex.Escape(p[++i].ToString())); continue; }
            switch (ch)
            {
                case '%': sb.Append(".*"); break;
                case '_': sb.Append('.'); break;
                case '[':
                    {
                        int close = p.IndexOf(']', i + 1);
                        if (close < 0) { sb.Append(@"\["); break; }
                        var set = p[(i + 1)..close];
                        bool neg = set.StartsWith('^');
                        if (neg) set = set[1..];
                        var cls = new StringBuilder();
                        foreach (char sc in set) cls.Append(sc is '\\' or ']' or '[' or '^' ? "\\" + sc : sc.ToString());
                        sb.Append('[').Append(neg ? "^" : "").Append(cls).Append(']');
                        i = close;
                        break;
                    }
                default: sb.Append(Regex.Escape(ch.ToString())); break;
            }
        }
        if (anch) sb.Append(@"\z");
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    });
}
