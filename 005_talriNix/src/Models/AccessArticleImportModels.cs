/*
 * These are the result shapes for an article import. Each file's counts are kept on its own, and
 * the overall result derives its totals by summing across files. Because the overall totals are
 * computed on read, adding or changing file entries updates them with no extra bookkeeping.
 */
namespace talriNix.Models;

public sealed class AccessArticleImportFileResult
{
    public string FileName { get; set; } = "";
    public string TargetObject { get; set; } = "";
    public string Kind { get; set; } = "";
    public int Total { get; set; }
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Errors { get; set; }
    public string Status { get; set; } = "OK";
}

public sealed class AccessArticleImportResult
{
    public List<AccessArticleImportFileResult> Files { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    /// <summary>
    /// The totals are recomputed from Files on every read, and are 0 when Files is empty.
    /// </summary>
    public int Total => Files.Sum(x => x.Total);
    public int Inserted => Files.Sum(x => x.Inserted);
    public int Updated => Files.Sum(x => x.Updated);
    public int Skipped => Files.Sum(x => x.Skipped);
    public int Errors => Files.Sum(x => x.Errors);
}
