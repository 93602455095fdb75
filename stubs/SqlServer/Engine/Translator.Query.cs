// Stand-in for Microsoft SQL Server (not part of the product): SELECT queries, FROM clauses, CTEs and
// table sources translated to SQLite.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

sealed partial class Translator
{
    /// <summary>The variables a SELECT @v = … assigns, in select-list order (null: not an assignment).</summary>
    public List<(string Var, AssignmentKind Kind)>? Assignments;

    /// <summary>WITH … AS (…) : registers the CTEs in sc and returns the SQLite WITH prefix.</summary>
    public string Ctes(WithCtesAndXmlNamespaces? w, Scope sc)
    {
        if (w == null || w.CommonTableExpressions.Count == 0) return "";
        var parts = new List<string>();
        foreach (var cte in w.CommonTableExpressions)
        {
            string name = cte.ExpressionName.Value;
            // SQL Server runs a common table expression whose query names the CTE itself (a
            // recursive CTE); this stub throws whenever such an unqualified self-reference is
            // found.
            if (References(cte.QueryExpression, name)) throw Unsupported(cte, "a recursive common table expression");
            var q = Select(cte.QueryExpression, sc, null);
            var cols = q.Columns.Select((c, i) => cte.Columns.Count > i ? c with { Name = cte.Columns[i].Value } : c).ToList();
            sc.Ctes[name] = (Catalog.Q(name), cols);
            string colList = "(" + string.Join(", ", cols.Select((c, i) => Catalog.Q(c.Name.Length > 0 ? c.Name : "c" + i))) + ")";
            parts.Add($"{Catalog.Q(name)}{colList} AS ({q.Sql})");
        }
        return "WITH " + string.Join(", ", parts) + " ";
    }

    static bool References(TSqlFragment f, string name)
    {
        var v = new NameFinder(name); f.Accept(v); return v.Found;
    }

    sealed class NameFinder(string name) : TSqlFragmentVisitor
    {
        public bool Found;
        public override void Visit(NamedTableReference node)
        {
            if (node.SchemaObject.SchemaIdentifier == null && node.SchemaObject.BaseIdentifier.Value.Equals(name, StringComparison.OrdinalIgnoreCase)) Found = true;
        }
    }

    /// <summary>A query expression (SELECT, UNION, parenthesised). targetTypes: the column types an INSERT … SELECT converts to.</summary>
    public Query Select(QueryExpression qe, Scope outer, IReadOnlyList<SqlType?>? targetTypes, bool exists = false)
    {
        switch (qe)
        {
            case QuerySpecification qs: return Spec(qs, outer, targetTypes, exists);
            case QueryParenthesisExpression qp:
                {
                    var inner = Select(qp.QueryExpression, outer, targetTypes, exists);
                    if (qp.OrderByClause == null && qp.OffsetClause == null) return inner;
                    var sc = new Scope(outer) { SelectColumns = inner.Columns };
                    string sql = $"SELECT * FROM ({inner.Sql}){OrderByLimit(qp.OrderByClause, qp.OffsetClause, null, sc)}";
                    return new Query { Sql = sql, Columns = inner.Columns, Ordered = true };
                }
            case BinaryQueryExpression bq:
                {
                    var a = Select(bq.FirstQueryExpression, outer, targetTypes);
                    var b = Select(bq.SecondQueryExpression, outer, targetTypes);
                    if (a.Columns.Count != b.Columns.Count)
                        throw new TranslateException(205, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
                    var cols = a.Columns.Select((c, i) => c with { Type = SqlTypes.Combine(c.Type, b.Columns[i].Type) }).ToList();
                    string op = bq.BinaryQueryExpressionType switch
                    {
                        BinaryQueryExpressionType.Union => bq.All ? "UNION ALL" : "UNION",
                        BinaryQueryExpressionType.Except => "EXCEPT",
                        _ => "INTERSECT",
                    };
                    string sql = $"{Member(a)} {op} {Member(b)}";
                    bool ordered = bq.OrderByClause != null || bq.OffsetClause != null;
                    if (ordered) sql += OrderByLimit(bq.OrderByClause, bq.OffsetClause, null, new Scope(outer) { SelectColumns = cols }, unionOrder: true);
                    if (bq.ForClause != null) throw Unsupported(bq.ForClause, "FOR on a UNION");
                    return new Query { Sql = sql, Columns = cols, Ordered = ordered };
                }
        }
        throw Unsupported(qe, "the query " + qe.GetType().Name);
    }

    static string Member(Query q) => q.Ordered ? $"SELECT * FROM ({q.Sql})" : q.Sql;

    Query Spec(QuerySpecification qs, Scope outer, IReadOnlyList<SqlType?>? targetTypes, bool exists)
    {
        if (qs.WindowClause != null) throw Unsupported(qs.WindowClause, "a WINDOW clause");
        var sc = new Scope(outer);
        string from = qs.FromClause != null ? " FROM " + From(qs.FromClause, sc) : "";
        string where = "";
        var applyFilters = sc.Sources.Where(x => x.ApplySql != null && x.TableName == "CROSS APPLY").Select(x => $"EXISTS ({x.ApplySql})").ToList();
        if (qs.WhereClause?.SearchCondition != null || applyFilters.Count > 0)
        {
            if (qs.WhereClause?.Cursor != null) throw Unsupported(qs.WhereClause, "WHERE CURRENT OF");
            var conds = applyFilters.ToList();
            if (qs.WhereClause?.SearchCondition != null) conds.Insert(0, Bool(qs.WhereClause.SearchCondition, sc));
            where = " WHERE " + string.Join(" AND ", conds);
        }
        var items = new List<string>();
        var cols = new List<Col>();
        List<(string, AssignmentKind)>? assigns = null;
        foreach (var el in qs.SelectElements)
        {
            switch (el)
            {
                case SelectStarExpression star:
                    {
                        string? q = star.Qualifier?.Identifiers[^1].Value;
                        var srcs = sc.Sources.Where(x => q == null || x.Matches(q)).ToList();
                        if (srcs.Count == 0) throw new TranslateException(4104, $"The multi-part identifier \"{q}\" could not be bound.");
                        foreach (var src in srcs)
                            foreach (var c in src.Cols)
                            {
                                var x = src.ApplySql != null ? new Expr($"(SELECT {Catalog.Q(c.Name)} FROM ({src.ApplySql}) LIMIT 1)", c.Type) : new Expr(src.Emit + "." + Catalog.Q(c.Name), c.Type);
                                AddItem(x, c.Name, c.Nullable);
                            }
                        break;
                    }
                case SelectScalarExpression se:
                    {
                        var x = Scalar(se.Expression, sc);
                        string name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null ? cr.MultiPartIdentifier.Identifiers[^1].Value : "");
                        AddItem(x, name, true);
                        break;
                    }
                case SelectSetVariable sv:
                    {
                        var v = s.GetVariable(sv.Variable.Name) ?? throw new TranslateException(137, $"Must declare the scalar variable \"{sv.Variable.Name}\".");
                        var x = Scalar(sv.Expression, sc);
                        if (sv.AssignmentKind != AssignmentKind.Equals) x = CompoundAssign(sv.Variable.Name, sv.AssignmentKind, x, v.Type);
                        (assigns ??= new()).Add((sv.Variable.Name, AssignmentKind.Equals));
                        AddItem(new Expr(ConvertTo(x, v.Type), v.Type), sv.Variable.Name, true);
                        break;
                    }
                default: throw Unsupported(el, "this select-list element");
            }
        }
        if (assigns != null)
        {
            if (assigns.Count != items.Count) throw new TranslateException(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            Assignments = assigns;
        }

        void AddItem(Expr x, string name, bool nullable)
        {
            int i = items.Count;
            var t = x.Type;
            string sql = x.Sql;
            if (targetTypes != null && i < targetTypes.Count && targetTypes[i] != null) { sql = ConvertTo(x, targetTypes[i]); }
            items.Add($"{sql} AS {Catalog.Q(name.Length > 0 ? name : "c" + i)}");
            cols.Add(new Col(name, t, nullable));
        }

        var sb = new StringBuilder("SELECT ");
        if (qs.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
        sb.Append(exists ? "1" : string.Join(", ", items)).Append(from).Append(where);
        if (qs.GroupByClause != null)
        {
            // SQL Server accepts GROUP BY ROLLUP, CUBE and GROUP BY ALL; this stub throws for all
            // of them.
            if (qs.GroupByClause.GroupByOption != GroupByOption.None || qs.GroupByClause.All) throw Unsupported(qs.GroupByClause, "GROUP BY with ROLLUP/CUBE/ALL");
            var gs = new List<string>();
            foreach (var g in qs.GroupByClause.GroupingSpecifications)
            {
                // SQL Server also accepts GROUPING SETS and other grouping forms; this stub only
                // translates plain expressions and throws for anything else.
                if (g is not ExpressionGroupingSpecification eg) throw Unsupported(g, "this grouping");
                var x = Scalar(eg.Expression, sc);
                gs.Add(x.Sql + (x.Type.IsString() && eg.Expression is not ColumnReferenceExpression ? " COLLATE CI" : ""));
            }
            sb.Append(" GROUP BY ").Append(string.Join(", ", gs));
        }
        if (qs.HavingClause != null) sb.Append(" HAVING ").Append(Bool(qs.HavingClause.SearchCondition, sc));
        sc.SelectColumns = cols;
        string tail = OrderByLimit(qs.OrderByClause, qs.OffsetClause, qs.TopRowFilter, sc);
        sb.Append(tail);
        string sql = sb.ToString();
        if (qs.ForClause != null) return ForJson(qs.ForClause, sql, cols);
        return new Query { Sql = sql, Columns = cols, Ordered = tail.Length > 0 };
    }

    Query ForJson(ForClause fc, string sql, List<Col> cols)
    {
        // SQL Server supports FOR XML and FOR BROWSE; this stub only handles FOR JSON and throws
        // otherwise.
        if (fc is not JsonForClause jf) throw Unsupported(fc, "FOR XML/BROWSE");
        bool withoutArray = false, includeNulls = false;
        foreach (var o in jf.Options)
        {
            if (o.OptionKind == JsonForClauseOptions.WithoutArrayWrapper) withoutArray = true;
            else if (o.OptionKind == JsonForClauseOptions.IncludeNullValues) includeNulls = true;
            else if (o.OptionKind is not (JsonForClauseOptions.Path or JsonForClauseOptions.Auto)) throw Unsupported(fc, "this FOR JSON option");
        }
        // With FOR JSON PATH, SQL Server nests a dotted column alias such as "a.b" into an inner
        // object; this stub throws instead.
        if (cols.Any(c => c.Name.Contains('.'))) throw Unsupported(fc, "FOR JSON with nested (dotted) names");
        string Value(Col c, int i)
        {
            string v = "\"j\"." + Catalog.Q(c.Name.Length > 0 ? c.Name : "c" + i);
            return c.Type?.Kind == SqlTypeKind.Bit ? $"CASE WHEN {v} IS NULL THEN NULL WHEN {v} THEN json('true') ELSE json('false') END"
                : c.Type.IsDateTime() || c.Type.IsDecimalLike() || c.Type?.Kind == SqlTypeKind.UniqueIdentifier ? $"ss_json({v}, {TypeLit(c.Type)})"
                : c.Type.IsBinary() ? $"ss_json({v}, 'varbinary')" : v;
        }
        var obj = "json_object(" + string.Join(", ", cols.Select((c, i) => $"{Lit(c.Name)}, {Value(c, i)}")) + ")";
        if (!includeNulls) obj = $"json_patch('{{}}', {obj})";
        string json = withoutArray ? $"(SELECT {obj} FROM ({sql}) AS \"j\" LIMIT 1)" : $"(SELECT json_group_array(json({obj})) FROM ({sql}) AS \"j\")";
        return new Query { Sql = $"SELECT {json} AS \"JSON\" WHERE EXISTS (SELECT 1 FROM ({sql}))", Columns = new List<Col> { new("JSON_F52E2B61-18A1-11d1-B105-00805F49916B", new SqlType(SqlTypeKind.NVarChar, -1)) } };
    }

    public string OrderByLimit(OrderByClause? ob, OffsetClause? off, TopRowFilter? top, Scope sc, bool unionOrder = false)
    {
        var sb = new StringBuilder();
        if (ob != null) sb.Append(' ').Append(OrderBy(ob, sc, unionOrder));
        if (top != null)
        {
            // SQL Server supports TOP … PERCENT and TOP … WITH TIES; this stub throws for them.
            if (top.Percent || top.WithTies) throw Unsupported(top, "TOP PERCENT/WITH TIES");
            sb.Append(" LIMIT ").Append(Scalar(top.Expression, sc).Sql);
        }
        else if (off != null)
        {
            sb.Append(" LIMIT ").Append(off.FetchExpression != null ? Scalar(off.FetchExpression, sc).Sql : "-1")
              .Append(" OFFSET ").Append(Scalar(off.OffsetExpression, sc).Sql);
        }
        return sb.ToString();
    }

    string OrderBy(OrderByClause ob, Scope sc, bool unionOrder = false)
    {
        var parts = new List<string>();
        foreach (var el in ob.OrderByElements)
        {
            Expr x;
            if (el.Expression is ColumnReferenceExpression { MultiPartIdentifier: { } mp } && sc.SelectColumns != null
                && sc.SelectColumns.FirstOrDefault(c => c.Name.Equals(mp.Identifiers[^1].Value, StringComparison.OrdinalIgnoreCase)) is { } alias
                && (mp.Count == 1 || unionOrder))
                x = new Expr(Catalog.Q(alias.Name), alias.Type);
            else if (el.Expression is IntegerLiteral il) x = new Expr(il.Value, null);
            else
            {
                var saved = sc.SelectColumns; sc.SelectColumns = null;
                try { x = Scalar(el.Expression, sc); } finally { sc.SelectColumns = saved; }
            }
            parts.Add(x.Sql + (x.Type.IsString() ? " COLLATE CI" : "") + (el.SortOrder == SortOrder.Descending ? " DESC" : ""));
        }
        return "ORDER BY " + string.Join(", ", parts);
    }

    // ------------------------------------------------------------------ FROM
    public string From(FromClause fc, Scope sc) => string.Join(", ", fc.TableReferences.Select(t => TableRef(t, sc)).Where(x => x.Length > 0));

    string TableRef(TableReference tr, Scope sc)
    {
        switch (tr)
        {
            case NamedTableReference n:
                {
                    // SQL Server supports TABLESAMPLE and FOR SYSTEM_TIME on temporal tables; this
                    // stub throws.
                    if (n.TableSampleClause != null || n.TemporalClause != null) throw Unsupported(n, "TABLESAMPLE / FOR SYSTEM_TIME");
                    var (sql, src) = Named(n, sc);
                    sc.Sources.Add(src);
                    return sql;
                }
            case QueryDerivedTable d:
                {
                    var q = Select(d.QueryExpression, new Scope(sc), null);
                    string alias = d.Alias?.Value ?? throw new TranslateException(1038, "A derived table must have an alias.");
                    var cols = q.Columns.Select((c, i) => d.Columns.Count > i ? c with { Name = d.Columns[i].Value } : c).ToList();
                    string sql = d.Columns.Count > 0
                        ? $"(SELECT {string.Join(", ", cols.Select((c, i) => $"{Catalog.Q(q.Columns[i].Name.Length > 0 ? q.Columns[i].Name : "c" + i)} AS {Catalog.Q(c.Name)}"))} FROM ({q.Sql}))"
                        : $"({q.Sql})";
                    sc.Sources.Add(new Source { Alias = alias, Cols = cols });
                    return $"{sql} AS {Catalog.Q(alias)}";
                }
            case InlineDerivedTable v:
                {
                    string alias = v.Alias?.Value ?? throw new TranslateException(1038, "A derived table must have an alias.");
                    var rows = v.RowValues.Select(r => r.ColumnValues.Select(x => Scalar(x, sc)).ToList()).ToList();
                    int n = rows[0].Count;
                    var types = Enumerable.Range(0, n).Select(i => rows.Aggregate((SqlType?)null, (a, r) => SqlTypes.Combine(a, r[i].Type))).ToList();
                    var cols = Enumerable.Range(0, n).Select(i => new Col(v.Columns.Count > i ? v.Columns[i].Value : "c" + i, types[i])).ToList();
                    string values = string.Join(", ", rows.Select(r => "(" + string.Join(", ", r.Select((x, i) => ConvertTo(x, types[i]))) + ")"));
                    sc.Sources.Add(new Source { Alias = alias, Cols = cols });
                    return $"(SELECT {string.Join(", ", cols.Select((c, i) => $"column{i + 1} AS {Catalog.Q(c.Name)}"))} FROM (VALUES {values})) AS {Catalog.Q(alias)}";
                }
            case QualifiedJoin j:
                {
                    string left = TableRef(j.FirstTableReference, sc);
                    string right = TableRef(j.SecondTableReference, sc);
                    string kind = j.QualifiedJoinType switch
                    {
                        QualifiedJoinType.Inner => "JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN",
                        QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN",
                    };
                    if (right.Length == 0) throw Unsupported(j, "a join to an APPLY");
                    return $"{left} {kind} {right} ON {Bool(j.SearchCondition, sc)}";
                }
            case UnqualifiedJoin u:
                {
                    string left = TableRef(u.FirstTableReference, sc);
                    if (u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin) return $"{left} CROSS JOIN {TableRef(u.SecondTableReference, sc)}";
                    // CROSS/OUTER APPLY: the applied query is correlated; its columns become scalar subqueries
                    if (u.SecondTableReference is not QueryDerivedTable d) throw Unsupported(u, "APPLY of something other than a subquery");
                    var q = Select(d.QueryExpression, new Scope(sc), null);
                    var cols = q.Columns.Select((c, i) => d.Columns.Count > i ? c with { Name = d.Columns[i].Value } : c).ToList();
                    string sql = d.Columns.Count > 0
                        ? $"SELECT {string.Join(", ", cols.Select((c, i) => $"{Catalog.Q(q.Columns[i].Name)} AS {Catalog.Q(c.Name)}"))} FROM ({q.Sql})"
                        : q.Sql;
                    sc.Sources.Add(new Source
                    {
                        Alias = d.Alias.Value, Cols = cols, ApplySql = sql,
                        TableName = u.UnqualifiedJoinType == UnqualifiedJoinType.CrossApply ? "CROSS APPLY" : "OUTER APPLY",
                    });
                    // In SQL Server, CROSS and OUTER APPLY return one output row for each row the
                    // applied query yields. In this stub the left side is not multiplied. Each
                    // applied column is read from the first applied row only (the LIMIT 1
                    // subqueries above). CROSS APPLY only adds an EXISTS filter. So an applied
                    // query with several rows per outer row gives a single row here.
                    return left;
                }
            case JoinParenthesisTableReference jp: return "(" + TableRef(jp.Join, sc) + ")";
            case VariableTableReference vt:
                {
                    var v = s.GetVariable(vt.Variable.Name);
                    if (v?.Table == null) throw new TranslateException(1087, $"Must declare the table variable \"{vt.Variable.Name}\".");
                    string alias = vt.Alias?.Value ?? vt.Variable.Name;
                    sc.Sources.Add(new Source { Alias = alias, Cols = v.Table.Columns.Select(c => new Col(c.Name, c.Type, c.Nullable)).ToList(), Table = v.Table });
                    return $"temp.{Catalog.Q(v.Table.Name)} AS {Catalog.Q(alias)}";
                }
        }
        throw Unsupported(tr, "the table source " + tr.GetType().Name);
    }

    /// <summary>A named table, view, CTE, catalog view or trigger table.</summary>
    public (string Sql, Source Src) Named(NamedTableReference n, Scope sc)
    {
        var so = n.SchemaObject;
        string baseName = so.BaseIdentifier.Value;
        string alias = n.Alias?.Value ?? baseName;
        string? schema = so.SchemaIdentifier?.Value, db = so.DatabaseIdentifier?.Value;
        // SQL Server resolves four-part names through linked servers; this stub throws.
        if (so.ServerIdentifier != null) throw Unsupported(n, "a four-part (linked server) name");
        if (db == null && schema == null && sc.Cte(baseName) is { } cte)
            return ($"{cte.Sql} AS {Catalog.Q(alias)}", new Source { Alias = alias, TableName = baseName, Cols = cte.Cols });
        if (db == null && schema == null && s.TriggerTable(baseName) is { } tt)
            return ($"temp.{Catalog.Q(tt.Name)} AS {Catalog.Q(alias)}", new Source { Alias = alias, TableName = baseName, Cols = tt.Columns.Select(c => new Col(c.Name, c.Type, c.Nullable)).ToList(), Table = tt });
        // SQL Server supports #temporary tables; this stub throws for any name starting with '#'.
        if (baseName.StartsWith('#')) throw Unsupported(n, "temporary tables");
        if (schema != null && (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)))
        {
            var view = CatalogViews.Get(s, db, schema, baseName) ?? throw new TranslateException(208, $"Invalid object name '{Name(so)}'.");
            return ($"({view.Sql}) AS {Catalog.Q(alias)}", new Source { Alias = alias, TableName = baseName, Cols = view.Cols });
        }
        var (dbAlias, table, viewDef) = s.ResolveTable(db, baseName);
        if (table != null)
            return ($"{Catalog.Q(dbAlias)}.{Catalog.Q(table.Name)} AS {Catalog.Q(alias)}",
                new Source { Alias = alias, TableName = baseName, Table = table, Cols = table.Columns.Select(c => new Col(c.Name, c.Type, c.Nullable)).ToList() });
        if (viewDef != null)
        {
            var q = s.ViewQuery(viewDef, dbAlias, this);
            return ($"({q.Sql}) AS {Catalog.Q(alias)}", new Source { Alias = alias, TableName = baseName, Cols = q.Columns });
        }
        throw new TranslateException(208, $"Invalid object name '{Name(so)}'.");
    }

    public static string Name(SchemaObjectName so) => string.Join(".", so.Identifiers.Select(i => i.Value));
}
