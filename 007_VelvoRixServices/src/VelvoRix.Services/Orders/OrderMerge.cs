using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Сведение заказ-наряда, который двое открыли и сохранили. Для каждого поля отдельно
/// смотрим, что было <b>открыто</b>, у <b>нас</b> и у <b>них</b>: если только у одного из
/// них поменялось — берём его, спорим только когда поменялись ОБА и друг с другом не
/// сошлись. Нельзя брать целиком одну из версий: честная правка второго ложилась бы поверх
/// первого и тихо стиралась.
/// </summary>
public static class OrderMerge
{
    /// <param name="keepMine">Спор: у нас так и у них иначе на одном поле. <b>true</b> — оставить своё.</param>
    public static MergeResult Merge(
        WorkOrderData opened, WorkOrderData mine, WorkOrderData theirs,
        Func<MergeQuestion, bool> keepMine, MergeNames? names = null)
    {
        names ??= MergeNames.Plain;
        var taken = new List<string>();      // что встало от «них» — это видит кассир
        var asked = 0;
        // Three-way pick per field, shown with mileage. Opened 100, mine 100, theirs 120 gives 120
        // and records the field as taken. Mine 110, theirs 100 gives 110. Both 110 gives 110
        // without a question. Mine 110, theirs 120 asks.
        T Pick<T>(string what, T o, T m, T t, Func<T, T, bool> same, Func<T, string> show)
        {
            // When only the other side changed, or nobody did, their value wins. It is recorded
            // only if it actually differs from the opened one.
            if (same(m, o)) { if (!same(t, o)) taken.Add(what); return t; }   // менял только второй — берём его
            // Identical edits on both sides are no conflict.
            if (same(t, o) || same(m, t)) return m;
            asked++;
            // Keeping our value is not recorded in taken. Only the counter shows that a question
            // was asked.
            if (keepMine(new MergeQuestion(what, show(m), show(t)))) return m;
            taken.Add(what);
            return t;
        }

        var date = Pick("Дата", opened.Date, mine.Date, theirs.Date, (a, b) => a == b, static d => d.ToString("dd.MM.yyyy"));
        var client = Pick("Клиент", opened.ClientId, mine.ClientId, theirs.ClientId, (a, b) => a == b, names.Client);
        var car = Pick("Машина", opened.CarId, mine.CarId, theirs.CarId, (a, b) => a == b, names.Car);
        var mileage = Pick("Пробег", opened.Mileage, mine.Mileage, theirs.Mileage, (a, b) => a == b, static m => m is { } v ? $"{v:N0} км" : "(пусто)");
        // SameText treats null, empty and whitespace-only text as equal and ignores surrounding
        // spaces, so a trim alone never raises a question.
        var complaint = Pick("Причина обращения", opened.Complaint, mine.Complaint, theirs.Complaint, SameText, static text => ShowText(text));
        var recommendations = Pick("Рекомендации", opened.Recommendations, mine.Recommendations, theirs.Recommendations, SameText, static text => ShowText(text));
        var comment = Pick("Комментарий", opened.Comment, mine.Comment, theirs.Comment, SameText, static text => ShowText(text));
        // Percent and amount are compared and picked as one pair. The result never combines the
        // percent of one version with the amount of the other.
        var worksDiscount = Pick<(decimal Percent, long? Amount)>("Скидка на работы", (opened.WorksDiscountPercent, opened.WorksDiscountAmount),
            (mine.WorksDiscountPercent, mine.WorksDiscountAmount), (theirs.WorksDiscountPercent, theirs.WorksDiscountAmount), (a, b) => a == b, ShowDiscount);
        var partsDiscount = Pick<(decimal Percent, long? Amount)>("Скидка на запчасти", (opened.PartsDiscountPercent, opened.PartsDiscountAmount),
            (mine.PartsDiscountPercent, mine.PartsDiscountAmount), (theirs.PartsDiscountPercent, theirs.PartsDiscountAmount), (a, b) => a == b, ShowDiscount);

        IntakeData? intake = null;
        // Fields are merged one by one only when both versions have an intake. A missing opened
        // intake counts as all fields empty, so anything filled in on either side reads as a
        // change.
        if (mine.Intake is { } mi && theirs.Intake is { } ti)
        {
            var oi = opened.Intake ?? new IntakeData(null, null, null, null);
            intake = new IntakeData(
                Pick("Срок выполнения", oi.DueDate, mi.DueDate, ti.DueDate, (a, b) => a == b,
                    static d => d?.ToString("dd.MM.yyyy") ?? "(пусто)"),
                Pick("Комплектность", oi.Completeness, mi.Completeness, ti.Completeness, SameText, static text => ShowText(text)),
                Pick("Повреждения и дефекты", oi.Damages, mi.Damages, ti.Damages, SameText, static text => ShowText(text)),
                Pick("Запчасти клиента", oi.ClientParts, mi.ClientParts, ti.ClientParts, SameText, static text => ShowText(text)));
        }
        else intake = mine.Intake ?? theirs.Intake;             // приёмки либо не было, либо её только что завели

        // Строчки работ и запчастей сводим по id; строчка, оставленная вопреки удалению
        // на другом компьютере, идёт как новая (id 0).
        var works = Lines(opened.Works, mine.Works, theirs.Works, static w => w.Id, static w => w with { Id = 0 },
            (a, b) => a.WorkId == b.WorkId && SameText(a.Name, b.Name) && a.CatalogPrice == b.CatalogPrice && a.Price == b.Price
                      && a.Quantity == b.Quantity && a.NormHours == b.NormHours && a.HourRate == b.HourRate
                      && a.Executors.SequenceEqual(b.Executors, ExecutorComparer.Instance),
            w => $"«{w.Name}»: {Money.FormatRub(w.Price)} × {Qty.Format(w.Quantity)}"
                        + (w.Executors.Count == 0 ? ", без исполнителя" : ", " + string.Join(", ", w.Executors.Select(e => names.Employee(e.EmployeeId)))),
            "Работа", "работу");
        var parts = Lines(opened.Parts, mine.Parts, theirs.Parts, static p => p.Id, static p => p with { Id = 0 },
            (a, b) => a.ProductId == b.ProductId && a.Quantity == b.Quantity && a.Price == b.Price
                      && a.PriceIsManual == b.PriceIsManual && (a.Codes ?? []).SequenceEqual(b.Codes ?? []),
            p => $"«{names.Product(p.ProductId)}»: {Qty.Format(p.Quantity)}" + (p.Price is { } pr ? " по " + Money.FormatRub(pr) : ""),
            "Запчасть", "запчасть");

        // The id comes from our version.
        var theirsMerged = new WorkOrderData(mine.Id, date, client, car, mileage, complaint, recommendations,
            worksDiscount.Percent, partsDiscount.Percent, comment, works, parts)
        {
            Intake = intake,
            WorksDiscountAmount = worksDiscount.Amount, PartsDiscountAmount = partsDiscount.Amount,
            Version = theirs.Version,                  // записать поверх «их», не после
        };
        return new MergeResult(theirsMerged, taken, asked);

        // A fixed amount is shown in preference to the percent. Zero percent with no amount reads
        // as none.
        static string ShowDiscount((decimal Percent, long? Amount) discount) =>
            discount.Amount is { } amount ? Money.FormatRub(amount)
            : discount.Percent != 0 ? Percent.Format(discount.Percent) + " %" : "нет";
        static bool SameText(string? a, string? b) => string.Equals(Clean(a), Clean(b), StringComparison.Ordinal);
        static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        // Слияние строчек по <b>id</b> (<b>0</b> — новая). Строчка, которую удалили на том
        // компьютере, а мы на своём изменили, — спрашиваем, какую из правок оставить.
        // Строчки без id не сравниваются с другими, а встают как есть.
        List<T> Lines<T>(IReadOnlyList<T> opened, IReadOnlyList<T> mine, IReadOnlyList<T> theirs,
            Func<T, int> id, Func<T, T> asNew, Func<T, T, bool> same, Func<T, string> show,
            string kind, string kindAccusative) where T : notnull
        {
            // Positive ids must be unique within each version, otherwise ToDictionary throws.
            var before = opened.Where(l => id(l) > 0).ToDictionary(id);
            var fromSecond = theirs.ToDictionary(id);
            var keptHere = mine.Where(l => id(l) > 0).ToDictionary(id);
            var result = new List<T>();
            foreach (var line in mine)
            {
                // Lines with id 0 were added here and go straight in, unmatched.
                if (id(line) == 0) { result.Add(line); continue; }
                // origin stays default when the line was not in the opened order.
                before.TryGetValue(id(line), out var origin);
                if (!fromSecond.TryGetValue(id(line), out var second))
                {
                    // Строчку удалили на том компьютере. Если у нас её не меняли, берём
                    // удаление; иначе спрашиваем. Добавленная у нас строчка (origin == null)
                    // удаления не видела — тоже спрашиваем.
                    if (origin is not null && same(line, origin))
                        taken.Add($"{kind} {show(origin)} удалена");
                    else
                    {
                        asked++;
                        if (keepMine(new MergeQuestion($"{kind}: на другом компьютере её удалили, а здесь изменили", show(line), "удалена")))
                            result.Add(asNew(line));
                        else
                            taken.Add($"{kind} {show(line)} удалена");
                    }
                }
                else
                    result.Add(origin is null ? line : Pick($"{kind} {show(origin)}", origin, line, second, same, show));
            }
            // Строчку здесь удалили, а на другом компьютере изменили (цена, количество…):
            // без спора их правка молча пропала бы.
            foreach (var (k, a) in before)
                if (!keptHere.ContainsKey(k) && fromSecond.TryGetValue(k, out var second) && !same(second, a))
                {
                    // A true answer here confirms our deletion. False restores their edited line
                    // with its own id.
                    asked++;
                    if (!keepMine(new MergeQuestion($"{kind}: здесь её удалили, а на другом компьютере изменили",
                        $"удалить {kindAccusative}", show(second))))
                    { result.Add(second); taken.Add($"{kind} {show(second)}"); }
                }
            // А строчку, добавленную на втором компьютере, в наряд вставить обязательно
            foreach (var line in theirs.Where(l => !before.ContainsKey(id(l))))
            { result.Add(line); taken.Add($"{kind} {show(line)} добавлена"); }
            // Result order is our lines in our order, then lines restored from their edits, then
            // lines added on their side.
            return result;
        }
        static string ShowText(string? text) => string.IsNullOrWhiteSpace(text) ? "(пусто)" : text.Trim();
    }

    /// <summary>Исполнители совпадают, включая долю и особую оплату.</summary>
    private sealed class ExecutorComparer : System.Collections.Generic.IEqualityComparer<ExecutorData>
    {
        public static readonly ExecutorComparer Instance = new();
        /// <summary>
        /// Null executors never compare equal, not even to each other.
        /// </summary>
        public bool Equals(ExecutorData? a, ExecutorData? b) =>
            a is not null && b is not null && a.EmployeeId == b.EmployeeId && a.SharePercent == b.SharePercent
            && a.Special?.Percent == b.Special?.Percent && a.Special?.Amount == b.Special?.Amount
            && a.Special?.Reason == b.Special?.Reason;
        /// <summary>
        /// The hash uses only fields that Equals also compares, so equal executors always hash the
        /// same.
        /// </summary>
        public int GetHashCode(ExecutorData e) => HashCode.Combine(e.EmployeeId, e.SharePercent);
    }

}
