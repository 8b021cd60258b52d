namespace VelvoRix.App.ViewModels;

using VelvoRix.Data.Entities;
using VelvoRix.Services;

/// <summary>Кнопка над таблицей работ: одна группа или все работы (<see cref="AllWorks"/>).</summary>
public sealed record WorkGroupFilter(string Caption, WorkGroup Group, bool AllWorks);
