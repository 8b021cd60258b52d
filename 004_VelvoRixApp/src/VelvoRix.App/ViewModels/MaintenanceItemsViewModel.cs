using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Maintenance;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels
{
    /// <summary>
    /// Строка списка регламента то-шки. Анализируемые слова хранятся через перевод строки, а в таблице
    /// они нужны перечислением через «;», поэтому внутренняя запись дополнена расчётными полями.
    /// </summary>
    public sealed record MaintenanceListRow(MaintenanceItem Item)
    {
        /// <summary>Название позиции регламента.</summary>
        public string Name => Item.Name;

        /// <summary>В каких интервалах работа повторяется — то, по чему строится прогноз.</summary>
        public string Interval => MaintenanceSchedule.IntervalText(Item);

        /// <summary>Анализируемые слова перечислением через «;»; в базе они хранятся через перевод строки.</summary>
        public string Words => Item.Keywords.Replace("\n", "; ");

        /// <summary>Выключенные позиции остаются в списке, чтобы их можно было снова включить.</summary>
        public bool IsActive => Item.IsActive;
    }

    /// <summary>
    /// Список позиций регламента то-шки: по нему смотрят, какие работы прогнозируются «от сервиса»,
    /// и правят интервалы и ключевые слова.
    /// </summary>
    public class MaintenanceItemsViewModel : ListViewModel<MaintenanceListRow>
    {
        private readonly MaintenanceService _maintenance;

        public MaintenanceItemsViewModel(MaintenanceService maintenance) => _maintenance = maintenance;

        protected override async Task<List<MaintenanceListRow>> LoadItemsAsync() =>
            (await _maintenance.ListAsync()).Select(i => new MaintenanceListRow(i)).ToList();

        protected override bool Matches(MaintenanceListRow item, string search) =>
            Has(item.Name, search) || Has(item.Words, search);

        protected override Task<EditorViewModel> CreateEditorAsync(MaintenanceListRow item) =>
            Task.FromResult<EditorViewModel>(new MaintenanceItemEditorViewModel(_maintenance, item?.Item));

        protected override Task DeleteItemAsync(MaintenanceListRow item) => _maintenance.DeleteAsync(item.Item.Id);
        protected override string DeleteQuestion(MaintenanceListRow item) =>
            "Удалить «" + item.Name + "» из регламента? Её можно будет вернуть из корзины. Если её просто не нужно "
            + "показывать — снимите галочку «Используется».";
    }

    /// <summary>
    /// Позиция регламента: название, интервалы и ключевые слова. При правке слов показывается,
    /// какие работы прайса под них подходят.
    /// </summary>
    public partial class MaintenanceItemEditorViewModel : EditorViewModel
    {
        private readonly MaintenanceService _maintenance;
        private readonly MaintenanceItem _item;
        private readonly Debouncer _check = new(System.TimeSpan.FromMilliseconds(400));

        public MaintenanceItemEditorViewModel(MaintenanceService maintenance, MaintenanceItem item)
        {
            _maintenance = maintenance;
            _item = item;
            Name = item?.Name ?? "";
            Km = item?.IntervalKm?.ToString() ?? "";
            Months = item?.IntervalMonths?.ToString() ?? "";
            Keywords = item?.Keywords ?? "";
            IsActive = item?.IsActive ?? true;
        }

        public override string Title => _item == null ? "Новая позиция регламента" : _item.Name;
        public override double DialogWidth => 620;

        [ObservableProperty] private string _name;
        [ObservableProperty] private string _km;
        [ObservableProperty] private string _months;
        [ObservableProperty] private string _keywords;
        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private string _matching;

        /// <summary>Какие работы прайса подходят под одно из слов, иначе консультанту неизвестен результат.</summary>
        public async Task CheckAsync()
        {
            System.Collections.Generic.List<string> works = await _maintenance.MatchingWorksAsync(Keywords);
            Matching = works.Count == 0
                ? "В прайсе работ с такими словами нет — история машины найдёт их только по нарядам, где работа вписана вручную."
                : "Подходят работы прайса (" + works.Count + "): " + string.Join(", ", works.Take(8))
                  + (works.Count > 8 ? "…" : "");
        }

        protected override async Task SaveAsync() =>
            await _maintenance.SaveAsync(new MaintenanceItemData(
                _item?.Id ?? 0, Name, Number(Km, "Каждые, км"), Number(Months, "Каждые, мес."), Keywords, IsActive));

        private static int? Number(string text, string caption)
        {
            string digits = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (digits.Length == 0) return null;
            if (!int.TryParse(digits, out int n))
                throw new ServiceException("«" + caption + "» — целое число.");
            return n;
        }

        partial void OnKeywordsChanged(string value) => _check.Run(CheckAsync);
    }
}
