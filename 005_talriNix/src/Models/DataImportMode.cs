/*
 * Import modes: validate only, add new records, or also update.
 */
namespace talriNix.Models;

public enum DataImportMode
{
    ValidateOnly,
    AddOnly,
    AddAndUpdate,
}
