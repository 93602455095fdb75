/*
 * Three tax regime options for vehicles, held as enum values.
 */
namespace FinansWpf.Models;

public enum PoreskiRezimVozila
{
    Marza,
    RedovniPdv,
    FirmaVanPdv
}
