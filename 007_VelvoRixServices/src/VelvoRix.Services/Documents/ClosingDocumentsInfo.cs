using System;
using System.Collections.Generic;
using QuestPDF;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
namespace VelvoRix.Services.Documents;

public sealed record ClosingDocumentsInfo(int OrderId, string Client, ClientType ClientType,
    ClosingDocs Docs, VatMode Vat, int? Number, DateTime? Date, IReadOnlyList<string> Warnings,
    UpdFunction? Electronic, IReadOnlyList<string> ElectronicProblems)
{
    public string SetCaption => ClosingDocumentService.SetCaption(Docs, Vat);

    /// <summary>Set on the receipt path of an already-issued pair — what is about to be reprinted, and
    /// on what numbers and date — so the operator is not silently handed the same papers again.</summary>
    public IssuedChange Changed { get; init; }
}

/// <summary>What the already-issued pair holds against the now-in-effect order and requisites.</summary>
public sealed record IssuedChange(int Number, DateTime Date, long Issued, long Now, bool TaxChanged)
{
    /// <summary>«Документы № 63 от 25.05.2026 выданы на 108 630,00 ₽, сейчас — 112 075,50 ₽. Печатаются как выданы; «Выдать заново» — тот же номер с нынешним содержанием.»</summary>
    public string Text => $"Документы № {Number} от {Date:dd.MM.yyyy} выданы на {Money.FormatRub(Issued)}"
                        + (Issued == Now ? TaxChanged ? ", с тех пор сменился налог в реквизитах" : ", с тех пор изменились наряд или реквизиты"
                                         : $", наряд сейчас — {Money.FormatRub(Now)}")
                        + ". Печатаются как выданы; «Выдать заново» — тот же номер с нынешним содержанием.";
}
