/*
 * Saves a goods document through the repository, then reads back the financial overview rows for
 * that same document, identified by object type, object code, document type and number.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Services
{
    public sealed partial class AutomatskoKnjizenjeService
    {
        public async Task<List<FinansijskiPregledRed>> EvidentirajIFinansijskiPregledAsync(int tipDok,RobniDokument dokument)
        {
            await _repo.EvidentirajRobniDokumentAsync(tipDok,dokument);
            return await _repo.DajFinansijskiPregledAsync(dokument.TipObj,dokument.SifObj,dokument.TipDok,dokument.BrDok);
        }
    }
}
