/*
 * Posting with stock shortages continues silently under Allow or with an empty list, and always
 * throws under Block. Otherwise it throws unless the confirm callback exists and returns true.
 */
namespace FinansWpf.Services;
public static class StockControlSettings
{
    public static void ValidateShortages(StockControlMode mode, IReadOnlyList<string> shortages, Func<string,bool> confirm)
    {
        if(shortages.Count==0 || mode==StockControlMode.Allow) return;
        var poruka="Nedovoljna zaliha u izvornom objektu:\n"+string.Join("\n",shortages);
        if(mode==StockControlMode.Block) throw new InvalidOperationException(poruka+"\nKontrola zaliha je podešena na zabranu minusa.");
        if(confirm==null || !confirm(poruka+"\n\nNastaviti knjiženje u minus?")) throw new InvalidOperationException("Knjiženje u minus nije potvrđeno. Dokument ostaje radni.");
    }
}
