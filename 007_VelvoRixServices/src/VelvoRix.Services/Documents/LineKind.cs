namespace VelvoRix.Services.Documents;

/// <summary>Что в строке документа: работа (услуга) или товар.</summary>
public enum LineKind
{
    /// <summary>
    /// Work is the first member, so it is the enum's default value.
    /// </summary>
    Work,
    Part,
}
