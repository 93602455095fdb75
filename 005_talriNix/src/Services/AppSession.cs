/*
 * Process-wide static state: database config, selected company and current user.
 */
using talriNix.Models;

namespace talriNix.Services;

public static class AppSession
{
    public static DatabaseConfig Config { get; set; } = new();
    public static Firma? Firma { get; set; }
    public static UserSession User { get; set; } = new();
}
