namespace VelvoRix.Services.Documents;

/// <summary>Кто сторона документа: от этого зависят ИНН/КПП, подписи и блок сторон в файле ЭДО.</summary>
public enum PartyKind
{
    /// <summary>Частное лицо: без ИНН и КПП.</summary>
    Person,

    /// <summary>Организация: ИНН из 10 цифр и КПП.</summary>
    Company,

    /// <summary>Индивидуальный предприниматель: ИНН из 12 цифр, ОГРНИП, подписывает сам.</summary>
    Entrepreneur,
}
