/*
 * Holds updater settings as settable properties with defaults: server address, application name
 * and an API key.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ERPUpdater;

public sealed class UpdaterConfig
{
    public string ServerUrl { get; set; } = "https://updates.example/licenca";
    public string Application { get; set; } = "talriNix";
    public string ApiKey { get; set; } = "";
}
