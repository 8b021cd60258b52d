// Стенд поставщиков: склад одного поставщика в памяти — каталог предложений, заказы и доступы.
// Поиск идёт по каталогу, заказ списывает остаток и заводит заказ с номером, выдача меняет статусы его строк.
namespace SupplierServer;

/// <summary>Предложение: артикул и марка, цена в рублях, остаток и срок в днях.</summary>
public sealed record Item(int Id, string Article, string Brand, string Name, decimal Price, int Days)
{
    public int Stock { get; set; }
    /// <summary>Размер шины вида «205/55R16» — для подбора по размеру.</summary>
    public string? Size { get; init; }
}

public sealed class OrderLine(int id, Item item, int quantity)
{
    public int Id { get; } = id;
    public Item Item { get; } = item;
    public int Quantity { get; } = quantity;
    public decimal Price { get; } = item.Price;
    public bool Delivered { get; set; }
    public bool Cancelled { get; set; }
    public string Status => Cancelled ? "Отказ" : Delivered ? "Выдано" : "В работе";
    public int Code => Cancelled ? 3 : Delivered ? 2 : 1;
}

public sealed class Order(string number, DateTime date)
{
    public string Number { get; } = number;
    public DateTime Date { get; } = date;
    public List<OrderLine> Lines { get; } = [];
    public string Status => Lines.All(l => l.Delivered || l.Cancelled) ? "Выполнен" : "В работе";
}

public sealed class Shop(string name)
{
    private int _next;

    public string Name { get; } = name;
    public string Login { get; set; } = "client";
    /// <summary>Пароль, у Шате-М и Иксоры — ключ API, у Росско — оба ключа, KEY1 и KEY2.</summary>
    public string Password { get; set; } = "secret";
    public List<Item> Catalog { get; } = [];
    public List<Order> Orders { get; } = [];
    public HashSet<string> Tokens { get; } = [];

    public Item Add(string article, string brand, string name, decimal price, int stock, int days, string? size = null)
    {
        var item = new Item(++_next, article, brand, name, price, days) { Stock = stock, Size = size };
        Catalog.Add(item);
        return item;
    }

    public static string Key(string? text) => new((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public List<Item> Find(string? article, string? brand = null) => Catalog
        .Where(i => Key(i.Article) == Key(article) && (string.IsNullOrWhiteSpace(brand) || Key(i.Brand) == Key(brand))).ToList();

    public Item? ItemById(int id) => Catalog.FirstOrDefault(i => i.Id == id);

    /// <summary>Заказ: берётся то, чего хватает на складе; ничего не взято — заказа нет.</summary>
    public Order? Place(IEnumerable<(Item? Item, int Quantity)> wanted)
    {
        var order = new Order((1000 + ++_next).ToString(), DateTime.Now);
        foreach (var (item, quantity) in wanted)
            if (item is not null && quantity > 0 && item.Stock >= quantity)
            {
                item.Stock -= quantity;
                order.Lines.Add(new OrderLine(++_next, item, quantity));
            }
        if (order.Lines.Count == 0) return null;
        Orders.Add(order);
        return order;
    }

    public Order? OrderOf(string? number) => Orders.FirstOrDefault(o => o.Number == number?.Trim());

    /// <summary>Поставщик выдал заказ целиком.</summary>
    public void Deliver(string number)
    {
        foreach (var line in OrderOf(number)?.Lines ?? []) line.Delivered = true;
    }
}
