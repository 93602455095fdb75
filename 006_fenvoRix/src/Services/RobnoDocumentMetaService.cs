using FinansWpf.Models;
namespace FinansWpf.Services;

/// <summary>V3.05: dodatna meta tabela se više ne koristi; podaci su u RobaDokument.</summary>
[Obsolete("V3.05: dodatna meta tabela se više ne koristi; podaci su u RobaDokument.")]
public sealed class RobnoDocumentMetaService
{
    /// <summary>
    /// Every member is a no-op: the connection string is ignored, tasks complete at once and the
    /// document stays unchanged.
    /// </summary>
    public RobnoDocumentMetaService(String connectionString) { }
    public Task EnsureSchemaAsync() => Task.CompletedTask;
    public Task LoadAsync(RobniDokument d) => Task.CompletedTask;
    public Task SaveAsync(RobniDokument d) => Task.CompletedTask;
}
