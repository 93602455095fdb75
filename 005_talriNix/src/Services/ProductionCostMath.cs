/*
 * Provides stateless helpers for production costing and stock reversals. Validate rejects negative
 * quantities, prices and planned values. Allocate splits a cost by weights into two-decimal parts
 * that add up exactly to the rounded total. ReversalNc recomputes the average unit cost after a
 * receipt is reversed. RetailReversalAdjustment and ValuationAdjustment produce rounded stock and
 * VAT corrections.
 */
using talriNix.Models;

namespace talriNix.Services;

public static class ProductionCostMath
{
    public static void Validate(ProductionOrder n)
    {
        if (n.Materijal.Any(x => x.KolicinaStvarna < 0 || x.Cijena < 0)
            || n.Proizvodi.Any(x => x.KolicinaStvarna < 0 || x.PlanskaVrijednost < 0))
            throw new InvalidOperationException("Negativna količina ili cijena nije dozvoljena. Za poništenje koristi rasknjižavanje/storno.");
    }
    public static decimal[] Allocate(decimal total, IReadOnlyList<decimal> weights)
    {
        if (weights.Count == 0 || total < 0 || weights.Any(x => x < 0)) throw new InvalidOperationException("Neispravna raspodjela troška proizvodnje.");
        var result = new decimal[weights.Count]; var totalWeight = weights.Sum(); decimal running = 0, weight = 0;
        for (var i = 0; i < weights.Count; i++)
        {
            // weight holds the running cumulative share. When all weights are zero, the total is
            // split evenly.
            weight += totalWeight > 0 ? weights[i] / totalWeight : 1m / weights.Count;
            // The last target is the rounded total itself, so it absorbs the rounding drift. For
            // total 10 and weights 1,1,1, the targets are 3.33, 6.67 and 10.00, giving parts 3.33,
            // 3.34 and 3.33.
            var targetRunning = i == weights.Count - 1 ? Math.Round(total, 2) : Math.Round(total * weight, 2);
            result[i] = targetRunning - running; running = targetRunning;
        }
        return result;
    }
    public static decimal ReversalNc(decimal quantity,decimal nc,decimal reverseQuantity,decimal reverseValue)
    {
        // The reversal amounts are signed and added to the stock. For example, quantity 10 at cost
        // 5 with reversal -4 and -20 leaves 6 units worth 30, so the cost stays 5.0000.
        var remaining=quantity+reverseQuantity;
        if(remaining<0)throw new InvalidOperationException("Nema dovoljno zalihe za storno prijema. Prvo poništi kasnije izlaze.");
        var remainingValue=quantity*nc+reverseValue;
        // With no units left, a leftover value of up to 0.01 is tolerated and the previous cost is
        // kept.
        if(remaining==0){if(Math.Abs(remainingValue)>.01m)throw new InvalidOperationException("Storno bi ostavio vrijednost bez količine. Potrebno je prvo poništiti zavisni promet.");return nc;}
        if(remainingValue<0)throw new InvalidOperationException("Storno bi napravio negativnu vrijednost zalihe. Prvo poništi zavisni promet.");
        return Math.Round(remainingValue/remaining,4);
    }
    public static (decimal stock,decimal vat) RetailReversalAdjustment(decimal oldRetail,decimal newRetail,decimal originalDelta,decimal vatRate,bool retail)
    {
        var deltaRaw=newRetail-oldRetail+originalDelta;
        var retailDelta=Math.Round(deltaRaw,2);
        // Removes VAT from the gross change. For a change of 120 at a rate of 20, stock is 100 and
        // VAT is 20; for a non-retail document the result is (100, 0).
        var stockDelta=Math.Round(deltaRaw*100/(100+vatRate),2);
        return retail?(retailDelta,retailDelta-stockDelta):(stockDelta,0);
    }
    public static (decimal stock,decimal vat) ValuationAdjustment(decimal desiredStock,decimal desiredVat,decimal originalStock,decimal originalVat)=>(Math.Round(desiredStock+originalStock,2),Math.Round(desiredVat+originalVat,2));
}
