using System;

namespace VelvoRix.Phone.Contracts;

/// <summary>Фото/видео наряда (метаданные; сам файл — в Messager).</summary>
public sealed record PhotoDto(int Id, string Kind, DateTime TakenAt)
{
    /// <summary>Есть ли файл локально (телефон его уже загрузил/создал).</summary>
    public bool Here { get; init; } = true;
}
