/*
 * Computes the weighted average unit cost after a receipt, rejecting non-finite input or negative
 * costs, and rounds the result to six decimals.
 */
namespace FinansWpf.Services;
public static class InventoryCost
{
public static double WeightedAverage(double oldQuantity,double oldCost,double receiptQuantity,double receiptCost)
{
if(!double.IsFinite(oldQuantity)||!double.IsFinite(oldCost)||!double.IsFinite(receiptQuantity)||!double.IsFinite(receiptCost)||oldCost<0||receiptCost<0)
throw new InvalidOperationException("Neispravne vrijednosti za prosječnu nabavnu cijenu.");
if(oldQuantity<=0)return receiptQuantity>0?receiptCost:oldCost;
var quantity=oldQuantity+receiptQuantity;
// A return that empties stock keeps the old cost: 10 at 2.0 plus -10 gives quantity 0, so 2.0.
if(quantity<=0.0000001)return oldCost;
var value=(oldQuantity*oldCost+receiptQuantity*receiptCost)/quantity;
if(value<0)throw new InvalidOperationException("Povrat bi stvorio negativnu vrijednost zalihe. Provjerite NC i zavisne dokumente.");
return Math.Round(value,6,MidpointRounding.AwayFromZero);
}
}
