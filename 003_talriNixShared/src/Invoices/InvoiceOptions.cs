namespace talriNix.Shared.Invoices;

/// <summary>Saldo kupca na računu i e-mail slanje računa; čuva se kao JSON u dbo.talriNix_InvoiceOptions (InvoiceDb).
/// Podrazumijevane vrijednosti su one koje InvoiceOptionsWindow nudi; tekstovi nikad nisu null.</summary>
public sealed class InvoiceOptions
{
    public bool ShowCustomerBalance { get; set; }
    /// <summary>
    /// Setters turn null into "", so JSON that holds nulls still keeps these texts non-null;
    /// Security falls back to "STARTTLS" instead.
    /// </summary>
    public string FallbackCustomerAccount { get; set => field = value ?? ""; } = "";
    public bool EmailEnabled { get; set; }
    public bool AutoAfterFiscal { get; set; }
    public string SenderName { get; set => field = value ?? ""; } = "";
    public string SenderEmail { get; set => field = value ?? ""; } = "";
    public string Host { get; set => field = value ?? ""; } = "";
    /// <summary>
    /// 587 is the usual mail submission port for STARTTLS; it is not changed when Security is set
    /// to "SSL".
    /// </summary>
    public int Port { get; set; } = 587;
    /// <summary>"STARTTLS" ili "SSL".</summary>
    public string Security { get; set => field = value ?? "STARTTLS"; } = "STARTTLS";
    public bool RequireAuthentication { get; set; } = true;
    public string UserName { get; set => field = value ?? ""; } = "";
    public string Subject { get; set => field = value ?? ""; } = "";
    public string Body { get; set => field = value ?? ""; } = "";
}
