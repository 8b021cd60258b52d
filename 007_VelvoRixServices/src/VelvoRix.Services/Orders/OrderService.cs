using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>Состояние запчастей для бейджа: короткий текст + тон + развёрнутая строка списка.</summary>
public sealed record PartsState(string Text, PartsTone Tone, string Details);
