/*
 * Database engine choices: LocalDb or SQL Server, numbered from one.
 */
namespace talriNix.Models;

public enum DatabaseEngineType
{
    LocalDb = 1,
    SqlServer = 2
}
