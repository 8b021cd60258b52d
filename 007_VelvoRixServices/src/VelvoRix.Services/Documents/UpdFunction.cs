namespace VelvoRix.Services.Documents;

/// <summary>Функция электронного УПД — атрибут /Файл/Документ/@Функция формата 5.03.</summary>
public enum UpdFunction
{
    /// <summary>СЧФ — только счёт-фактура: акт и накладная остаются на бумаге.</summary>
    Invoice,

    /// <summary>СЧФДОП — УПД со статусом 1: счёт-фактура и передаточный документ.</summary>
    InvoiceAndTransfer,

    /// <summary>ДОП — УПД со статусом 2: только передаточный документ, без НДС.</summary>
    Transfer,
}
