using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Documents;

/// Ставки НДС и арифметика «НДС включён».
/// НДС не прибавляется к сумме строки, а выделяется из неё; сумма без НДС получается
/// как остаток (gross − vat).
public static class VatRates
{
    public static int Of(VatMode mode) => mode switch
    {
        VatMode.Rate5 => 5,
        VatMode.Rate7 => 7,
        VatMode.Rate22 => 22,
        _ => 0
    };

    /// НДС, уже заложенный в сумму gross, копейки; округление от нуля.
    public static long Inside(long gross, int rate)
    {
        if (rate == 0)
            return 0;

        return (long)Math.Round((decimal)gross * rate / (100 + rate),
            MidpointRounding.AwayFromZero);
    }
}
