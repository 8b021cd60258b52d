using System;
using VelvoRix.Services.Maintenance;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels
{
    /// <summary>
    /// Прогноз «от сервиса» внутри окна истории: одна строка регламента с состоянием и признаком, что
    /// работу можно внести в открытый наряд одним нажатием.
    /// </summary>
    public sealed partial class HistoryMaintenanceItem
    {
        public HistoryMaintenanceItem(MaintenanceRow row, Action<HistoryMaintenanceItem> add, bool canAdd)
        {
            _add = add;
            Row = row;
            CanAdd = canAdd && row.Due is MaintenanceDue.Overdue or MaintenanceDue.Soon;
        }

        public MaintenanceRow Row { get; }
        private readonly Action<HistoryMaintenanceItem> _add;

        /// <summary>Название из регламента.</summary>
        public string Name => Row.Item.Name;

        /// <summary>Подробности по последнему визиту и сроку.</summary>
        public string Detail => MaintenanceSchedule.DetailText(Row);

        /// <summary>Когда работа подходит по сроку.</summary>
        public string DueText => MaintenanceSchedule.DueText(Row);

        /// <summary>Подсветка строки: просроченное и подходящее надо наверх и цветом, иначе строку можно пропустить.</summary>
        public MaintenanceDue Due => Row.Due;

        /// <summary>Можно ли внести работу в наряд: только просроченное или подходящее.</summary>
        public bool CanAdd { get; }

        [RelayCommand]
        private void Add() => _add(this);
    }
}
