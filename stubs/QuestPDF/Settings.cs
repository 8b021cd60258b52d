// Замена QuestPDF для этого проекта (QuestPDF не раздаётся): только то, что зовут печатные формы.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Общие настройки. Лицензия QuestPDF здесь просто запоминается: проверять нечего.</summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}
