namespace FinansWpf.Services;

/// <summary>Privremeno otključavanje zaključanog perioda PIN-om, do kraja ove sesije programa.</summary>
public static class PeriodLockSession
{
    /// <summary>
    /// This is static, so it is shared by all windows and lasts until the process ends.
    /// </summary>
    public static bool PrivremenoOtkljucano { get; set; }
}
