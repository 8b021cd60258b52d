using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using VelvoRix.Data.Entities;
using Entity = VelvoRix.Data.Entities.SoftDeletableEntity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace VelvoRix.Data;

/// <summary>
/// Каталожный вид изменений для журнала.
///  1. Служебные поля (<see cref="ServiceProperties"/>) в журнал не попадают.
///  2. В журнал пишутся только свойства, помеченные [Caption] и не помеченные [AuditIgnore].
///  3. Связи показываются названием связанной сущности, а не ключом.
///  4. Значения свойств с [AuditMasked] не выводятся — только признак «задан» / «изменён».
/// </summary>
public static class AuditFormatter
{
    /// <summary>Culture выдаваемых строк. Проект — ru-RU, число в en-US с разделителем
    /// тысяч вводит в заблуждение; фиксируется явно, а не через Thread.CurrentCulture.</summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Служебные поля — по имени свойства модели.</summary>
    private static readonly HashSet<string> ServiceProperties = new()
    {
        nameof(Entity.Id), // собственный индекс — ни в подписях, ни в поиске не нужен
        nameof(Entity.CreatedAt),
        nameof(Entity.CreatedById),
        nameof(Entity.UpdatedAt),
        nameof(Entity.UpdatedById),
        nameof(Entity.IsDeleted),
        nameof(Entity.DeletedAt),
        nameof(Entity.DeletedById),
    };

    private static readonly ConcurrentDictionary<MemberInfo, string> Captions = new();

    /// <summary>Подпись сущности — из [Caption], иначе имя типа.</summary>
    public static string EntityCaption(Type type) =>
        Captions.GetOrAdd(type, static t => t.GetCustomAttribute<CaptionAttribute>()?.Text ?? t.Name);

    /// <summary>
    /// Подпись значения перечисления — из [Caption] его поля, иначе имя.
    /// Для комбинации флагов — подписи установленных флагов через запятую.
    /// </summary>
    public static string EnumCaption(this Enum value)
    {
        var field = value.GetType().GetField(value.ToString());
        if (field == null && value.GetType().IsDefined(typeof(FlagsAttribute), false))
        {
            return string.Join(", ", Enum.GetValues(value.GetType())
                .Cast<Enum>()
                .Where(v => Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 && value.HasFlag(v))
                .Select(EnumCaption));
        }
        return field is null
            ? value.ToString()
            : Captions.GetOrAdd(field, static f => f.GetCustomAttribute<CaptionAttribute>()?.Text ?? f.Name);
    }

    /// <summary>
    /// Значения созданной или удалённой карточки — всё, что вошло через
    /// обязательные и указанные поля, в объявленном порядке.
    /// </summary>
    public static string? DescribeValues(EntityEntry entry)
    {
        var deleted = entry.State == EntityState.Deleted;
        var text = new StringBuilder();

        foreach (var property in InDeclarationOrder(entry))
        {
            if (!IsLogged(property, out var info))
            {
                continue;
            }
            var value = deleted ? property.OriginalValue : property.CurrentValue;
            if (value is null || (value is string raw && raw.Length == 0))
            {
                // Пустое значение не выводится вовсе.
                continue;
            }

            var shown = IsMasked(info) ? "задан" : FormatProperty(entry, property, info, value);
            text.Append(Caption(info, property.Metadata.Name))
                .Append(": ").AppendLine(shown);
        }

        return text.Length == 0 ? null : text.ToString().TrimEnd();
    }

    /// <summary>Есть ли среди правок хоть одна, которую увидит человек — без неё
    /// строка журнала не создаётся.</summary>
    public static bool HasChanges(EntityEntry entry) =>
        entry.Properties.Any(p => p.IsModified
                                  && IsLogged(p, out _)
                                  && !Equals(Normalize(p.OriginalValue), Normalize(p.CurrentValue)));

    /// <summary>
    /// «Было → стало» по изменённым свойствам. Равенство нормализуется: пустая строка
    /// и NULL в грид не различаются, и «X:  → » в журнале не появится.
    /// </summary>
    public static string? DescribeChanges(EntityEntry entry)
    {
        var text = new StringBuilder();

        foreach (var property in InDeclarationOrder(entry))
        {
            if (!property.IsModified
                || !IsLogged(property, out var info)
                || Equals(Normalize(property.OriginalValue), Normalize(property.CurrentValue)))
            {
                continue;
            }

            text.Append(Caption(info, property.Metadata.Name)).Append(": ");
            if (IsMasked(info))
            {
                // Скрытое значение — только признак того, что оно менялось.
                text.AppendLine("изменён");
                continue;
            }

            text.Append(FormatProperty(entry, property, info, property.OriginalValue))
                .Append(" → ")
                .AppendLine(FormatProperty(entry, property, info, property.CurrentValue));
        }

        return text.Length == 0 ? null : text.ToString().TrimEnd();
    }

    /// <summary>Одно значение — строкой для человека.</summary>
    public static string Format(object? value) => value switch
    {
        null => "—",
        string { Length: 0 } => "—",
        bool b => b ? "да" : "нет",
        Enum e => EnumCaption(e),
        // Дата без времени — только дата, иначе — с часами и минутами.
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("dd.MM.yyyy", Ru) : d.ToString("dd.MM.yyyy HH:mm", Ru),
        IFormattable f => f.ToString(null, Ru),
        _ => value.ToString() ?? "—",
    };

    /// <summary>Сумма в копейках — рубли и копейки, одинаково на вебе и в файле.</summary>
    public static string FormatMoney(long kopecks) => (kopecks / 100m).ToString("#,0.00", Ru) + " ₽";

    /// <summary>
    /// ОДНО значение свойства — для «создана/удалена» и для «было → стало»:
    /// сумма — в рублях, количество — в единицах, ссылка — названием связанной
    /// сущности, остальное — через <see cref="Format"/>.
    /// </summary>
    private static string FormatProperty(EntityEntry entry, PropertyEntry property,
                                         PropertyInfo? info, object? value)
    {
        if (value is null)
        {
            return "—";
        }

        if (value is long r && info?.GetCustomAttribute<MoneyAttribute>() is not null)
        {
            return FormatMoney(r);
        }

        if (value is long raw && info?.GetCustomAttribute<QuantityAttribute>() is not null)
        {
            return (raw / 1000m).ToString("0.###", Ru);
        }

        var reference = property.Metadata.GetContainingForeignKeys().FirstOrDefault();
        if (reference is not null)
        {
            // Связанная сущность по ключу — её название.
            if (entry.Context.Find(reference.PrincipalEntityType.ClrType, value) is IHasTitle linked)
            {
                return linked.Title;
            }
            // Связанная сущность не найдена или без названия — номер ключа.
            return $"№ {value}";
        }

        return Format(value);
    }

    private static object? Normalize(object? value) => value is string { Length: 0 } ? null : value;

    /// <summary>
    /// Порядок объявления в классе (по MetadataToken свойства).
    /// Свойства без PropertyInfo — в конце.
    /// </summary>
    private static IEnumerable<PropertyEntry> InDeclarationOrder(EntityEntry entry) =>
        entry.Properties.OrderBy(static p => p.Metadata.PropertyInfo?.MetadataToken ?? int.MaxValue);

    /// <summary>
    /// Попадёт ли свойство в журнал. <paramref name="info"/> — тот же, что показывает
    /// подпись и денежные суммы: запись о нём строится одинаково во всех путях.
    /// </summary>
    private static bool IsLogged(PropertyEntry property, out PropertyInfo? info)
    {
        info = property.Metadata.PropertyInfo;
        return !ServiceProperties.Contains(property.Metadata.Name)
               && info?.GetCustomAttribute<AuditIgnoreAttribute>() is null
               // Непомеченное свойство в журнал не попадает.
               && info?.GetCustomAttribute<CaptionAttribute>() is not null;
    }

    /// <summary>Значение свойства с [AuditMasked] в журнал не выводится.</summary>
    private static bool IsMasked(PropertyInfo? info) => info?.GetCustomAttribute<AuditMaskedAttribute>() is not null;

    /// <summary>
    /// Подпись свойства — из [Caption], иначе техническое имя.
    /// </summary>
    private static string Caption(PropertyInfo? info, string fallback) => info is null
        ? fallback
        : Captions.GetOrAdd(info, p => p.GetCustomAttribute<CaptionAttribute>()?.Text ?? fallback);
}
