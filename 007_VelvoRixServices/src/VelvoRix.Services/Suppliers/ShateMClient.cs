/*
 * A client for a parts supplier's web API. It checks the connection, reads orders by date or by
 * number, lists checkout choices and searches prices for an article. Every request goes through
 * CallAsync, which gets a bearer token from TokenAsync, sends the request and retries once with a
 * new token after a 401. TokenAsync caches tokens in _tokens under _tokenLock, so concurrent calls
 * share one login per server and key. Order reads load the status dictionary first, so ParseOrders
 * can name line statuses. Search makes two calls: the first finds matching cards and the second
 * posts their ids to price search, which ParseSearch groups by card.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Шате-М: WebApi поставщика запчастей. Вход по ключу («Secret1», выдаёт менеджер), ключ даёт JWT,
/// который хранится до истечения срока и запрашивается заново при ответе 401.
/// </summary>
public sealed partial class ShateMClient : ISupplierOrdersClient, ISupplierOrderingClient, ISupplierOrderTracking
{
	/// <summary>Адрес WebApi по умолчанию.</summary>
	public const string DefaultAddress = "api.shate-m.ru";

	const string Name = "Шате-М";

	/// <summary>
	/// Delivery choice id for pickup; SearchAsync also treats a null DeliveryId as pickup.
	/// </summary>
	internal const string Pickup = "pickup";
	/// <summary>
	/// Together with MaxPages this caps OrdersAsync at 10 pages of 100, so at most 1000 orders are
	/// fetched.
	/// </summary>
	private const int PageSize = 100;
	private const int MaxPages = 10;
	/// <summary>
	/// Caps how many matching cards SearchAsync sends to price search.
	/// </summary>
	private const int MaxArticles = 10;

	private readonly SupplierHttp _http;
	/// <summary>
	/// Keyed by "host|normalized key", so each server and key pair keeps its own token. The expiry
	/// is set before the server's reported lifetime ends.
	/// </summary>
	private readonly Dictionary<string, (string Token, DateTime Expires)> _tokens = new();
	/// <summary>
	/// Makes cache lookups and logins one at a time, so parallel calls with an expired token cause
	/// only one login.
	/// </summary>
	private readonly SemaphoreSlim _tokenLock = new(1, 1);

	public ShateMClient(SupplierHttp http)
	{
		_http = http;
		Needs = new SupplierOrderingNeeds(Address: true, Payment: false, Requisite: true, Contact: true,
			RequisiteCaption: "Договор *", RequisitesWord: "договоров");
	}

	public SupplierApiKind Kind => SupplierApiKind.ShateM;

	public SupplierOrderingNeeds Needs { get; }

	public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
	{
		// Only the first row of the customer info is used, for the display name.
		var customer = await CallAsync(settings, HttpMethod.Get, "api/v1/customer/info", [], null, log, cancel);
		var info = SupplierJson.Rows(customer).FirstOrDefault();

		var agreements = Agreements(await CallAsync(settings, HttpMethod.Get, "api/v1/customer/agreements", [], null, log, cancel));

		// With five agreements the message names the first three and then adds "…". With none it
		// gives only the count, 0.
		return "Подключение к Шате-М есть"
			+ (SupplierJson.Str(info, "name")?.Trim() is { Length: > 0 } name ? ": " + name : "")
			+ $". Действующих договоров: {agreements.Count}"
			+ (agreements.Count > 0 ? " (" + string.Join(", ", agreements.Take(3).Select(a => a.Name)) + (agreements.Count > 3 ? "…" : "") + ")" : "")
			+ ".";
	}

	public async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel)
	{
		var statuses = await StatusesAsync(settings, log, cancel);
		List<SupplierOrder> result = [];
		// The page counter only advances after a full page. A short page ends the loop, and ten
		// full pages end it through the loop bound.
		for (var page = 1; page <= MaxPages;)
		{
			// Only the date of since is sent, formatted as midnight with a literal Z. Its time of
			// day and DateTimeKind are ignored.
			var rows = SupplierJson.Rows(await CallAsync(settings, HttpMethod.Get, "api/v1/orders",
				[("StartDateTime", since.Date.ToString("yyyy-MM-dd'T'00:00:00.000'Z'", CultureInfo.InvariantCulture)), ("Page", page.ToString(CultureInfo.InvariantCulture)), ("PageSize", PageSize.ToString(CultureInfo.InvariantCulture))],
				null, log, cancel));
			result.AddRange(ParseOrders(rows, statuses));
			if (rows.Count < PageSize)
			{
				break;
			}
			page++;
		}
		// Orders without a date sort as DateTime.MaxValue, so they come first in the descending
		// order.
		return result.OrderByDescending(o => o.Date ?? DateTime.MaxValue).ToList();
	}

	public async Task<List<SupplierOrder>> OrdersByNumbersAsync(SupplierApiSettings settings, IReadOnlyCollection<string> numbers, SupplierApiLog log, CancellationToken cancel)
	{
		// Only numeric numbers are kept, after trimming and removing duplicates. If none are left,
		// the method returns an empty list without any request.
		var ids = numbers.Select(n => n.Trim()).Where(n => int.TryParse(n, out _)).Distinct().ToList();
		if (ids.Count == 0)
		{
			return [];
		}
		var statuses = await StatusesAsync(settings, log, cancel);
		List<SupplierOrder> result = [];
		// Ids are sent as repeated Ids parameters in batches of 20, so 45 numbers make three
		// requests of 20, 20 and 5. The results are not sorted, unlike OrdersAsync.
		foreach (var batch in ids.Chunk(20))
		{
			List<(string, string)> query = [.. batch.Select(id => ("Ids", id))];
			query.Add(("PageSize", PageSize.ToString(CultureInfo.InvariantCulture)));
			var rows = SupplierJson.Rows(await CallAsync(settings, HttpMethod.Get, "api/v1/orders", query, null, log, cancel));
			result.AddRange(ParseOrders(rows, statuses));
		}
		return result;
	}

	public async Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
	{
		// An address is labelled as "city, address (code)", or by the code alone when both parts
		// are blank. Rows without a code are skipped.
		var addresses = SupplierJson.Rows(await CallAsync(settings, HttpMethod.Get, "api/v1/delivery/addresses", [], null, log, cancel))
			.Select(a => (Code: SupplierJson.Str(a, "code")?.Trim(), Name: string.Join(", ", new[] { SupplierJson.Str(a, "city"), SupplierJson.Str(a, "address") }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()))))
			.Where(a => a.Code is { Length: > 0 })
			.Select(a => new SupplierChoice(a.Code!, a.Name.Length > 0 ? a.Name + " (" + a.Code + ")" : a.Code!))
			.ToList();

		var agreements = Agreements(await CallAsync(settings, HttpMethod.Get, "api/v1/customer/agreements", [], null, log, cancel));

		// The delivery methods are a fixed list of three choices, and the third list is passed
		// empty.
		return new([new SupplierChoice(Pickup, "Самовывоз"), new SupplierChoice("ManyDelivery", "Доставка (несколькими доставками)"), new SupplierChoice("OneDelivery", "Доставка одной доставкой")], addresses, [], agreements);
	}

	public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options, string article, string? brand, SupplierApiLog log, CancellationToken cancel)
	{
		// Берём только карточки с тем же номером и не больше MaxArticles; в части ответов карточка
		// лежит внутри `article`.
		var search = SupplierJson.Rows(await CallAsync(settings, HttpMethod.Get, "api/v1/articles/search",
			[("searchString", article.Trim())], null, log, cancel));
		// A card counts as a match only if its normalized code equals the normalized query and it
		// has an id. Rows that wrap the card in article are unwrapped first.
		var cards = search
			.Select(c => SupplierJson.Property(c, "article") is { ValueKind: JsonValueKind.Object } a ? a : c)
			.Where(a => SearchNormalizer.Key(SupplierJson.Str(a, "code")) == SearchNormalizer.Key(article) && SupplierJson.Str(a, "id") is not null)
			.Take(MaxArticles)
			.ToList();
		if (cards.Count == 0)
		{
			return [];
		}

		// The request body is a JSON array of {articleId, includeAnalogs: false}, one item per
		// card.
		var items = new JsonArray([.. cards.Select(c => (JsonNode)new JsonObject { ["articleId"] = int.Parse(SupplierJson.Str(c, "id")!, CultureInfo.InvariantCulture), ["includeAnalogs"] = false })]);
		var pickup = options.DeliveryId is null or Pickup;
		List<(string, string)> query = [];
		if (options.RequisiteId is { } agreement)
		{
			query.Add(("agreementCode", agreement));
		}
		// The delivery address code is sent only for delivery, never for pickup.
		if (!pickup && options.AddressId is { } address)
		{
			query.Add(("deliveryAddressCode", address));
		}
		query.Add(("isPickup", pickup ? "true" : "false"));
		var prices = await CallAsync(settings, HttpMethod.Post, "api/v1/prices/search", query, items.ToJsonString(), log, cancel);

		// For pickup the address is null, so ParseOffer accepts a delivery date for any address.
		return ParseSearch(cards, prices, pickup ? null : options.AddressId);
	}

	/// <summary>JWT для сервера и ключа: берётся из кэша до истечения срока, при <paramref name="fresh"/> запрашивается заново.</summary>
	private async Task<string> TokenAsync(SupplierApiSettings settings, Uri server, SupplierApiLog log, CancellationToken cancel, bool fresh = false)
	{
		// A missing key fails before any network call or lock.
		if (string.IsNullOrWhiteSpace(settings.Secret1))
		{
			throw new ServiceException("Шате-М: введите ключ API — его выдаёт менеджер Шате-М.");
		}
		var key = server.Host + "|" + SearchNormalizer.Key(settings.Secret1);

		// The fresh flag bypasses the cache but still waits on the lock, so a forced login cannot
		// overlap another login.
		await _tokenLock.WaitAsync(cancel);
		try
		{
			if (!fresh && _tokens.TryGetValue(key, out var cached) && cached.Expires > DateTime.UtcNow)
			{
				return cached.Token;
			}

			// The key is masked in the log. Only the URL is written in the clear.
			log.Add("Запрос POST " + new Uri(server, "api/v1/auth/loginbyapikey"), "ApiKey=***");
			using HttpRequestMessage request = new(HttpMethod.Post, new Uri(server, "api/v1/auth/loginbyapikey"))
			{
				Content = new FormUrlEncodedContent([new("ApiKey", settings.Secret1!.Trim())])
			};
			var (status, body, reply) = await _http.SendWithStatusAsync(request, Name, cancel);
			var answer = SupplierJson.Parse(reply);
			if (status is >= 200 and < 300 && answer is not null
				&& SupplierJson.Str(answer.Value, "access_token") is { Length: > 0 } result)
			{
				// If expires_in is missing or not an integer, 600 seconds is used. The cached
				// expiry is now plus max(30, seconds − 60), so 3600 gives 3540 s and 70 gives 30
				// s.
				var seconds = int.TryParse(SupplierJson.Str(answer.Value, "expires_in"), out var value) ? value : 600;
				log.Add("Ответ", $"токен получен, действует {seconds} с");
				_tokens[key] = (result, DateTime.UtcNow.AddSeconds(Math.Max(30, seconds - 60)));
				return result;
			}

			log.Add("Ответ", reply);
			// Two known error codes get specific messages. Any other failure uses Describe with
			// the HTTP status.
			throw new ServiceException(SupplierJson.Str(answer.GetValueOrDefault(), "code") switch
			{
				"UserApiKeyIncorrect" => "Шате-М: ключ API не подходит — проверьте его или попросите новый у менеджера Шате-М.",
				"UserNotActive" => "Шате-М: учётная запись не активна — свяжитесь с менеджером Шате-М.",
				_ => "Шате-М: вход по ключу не удался (" + Describe(answer, status) + ")."
			});
		}
		finally
		{
			// The release is in finally, so a failed login or cancellation does not block later
			// token requests.
			_tokenLock.Release();
		}
	}

	private async Task<JsonElement> CallAsync(SupplierApiSettings settings, HttpMethod method, string path, IReadOnlyList<(string, string)> query, string? json, SupplierApiLog log, CancellationToken cancel)
	{
		// Uses settings.Address if one is given, otherwise DefaultAddress with https.
		var server = SupplierParsing.Server(settings.Address, DefaultAddress, "https");
		// Each name and value is escaped separately, and repeated names such as Ids are kept in
		// order.
		var uri = new Uri(server, path + (query.Count == 0 ? "" : "?" + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2)))));

		// Attempt 0 uses the cached token. Attempt 1 forces a new login.
		for (var attempt = 0; ; attempt++)
		{
			var token = await TokenAsync(settings, server, log, cancel, fresh: attempt > 0);
			log.Add("Запрос " + method.Method + " " + uri, json);
			using HttpRequestMessage request = new(method, uri);
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			if (json is not null)
			{
				request.Content = new StringContent(json, Encoding.UTF8, "application/json");
			}
			var (status, _, reply) = await _http.SendWithStatusAsync(request, Name, cancel);
			log.Add($"Ответ {status}", reply);
			// Only the first 401 is retried. A second 401 falls through to the error switch below.
			if (status == 401 && attempt == 0)
			{
				continue;
			}
			if (status is >= 200 and < 300)
			{
				// An empty success body returns default(JsonElement), whose ValueKind is
				// Undefined. A non-empty body that is not JSON raises an error naming the host.
				return SupplierJson.Parse(reply) ?? (string.IsNullOrWhiteSpace(reply)
					? default(JsonElement)
					: throw new ServiceException("Шате-М: сервер " + server.Host + " ответил не так, как ждали (это не JSON). Проверьте адрес API. Подробности — в журнале обмена."));
			}
			// Well-known statuses get fixed messages. Other statuses use the body's description or
			// code and any messages.
			throw new ServiceException(status switch
			{
				401 => "Шате-М: ключ API не принят — проверьте его или попросите новый у менеджера Шате-М.",
				403 => "Шате-М: нет доступа к WebApi или к этой функции — свяжитесь с менеджером Шате-М.",
				404 => "Шате-М: не найдено.",
				429 => "Шате-М: превышено количество проценок за день — повторите завтра.",
				499 => "Шате-М: ошибка типа ценообразования клиента — обратитесь к менеджеру Шате-М.",
				_ => "Шате-М: " + Describe(SupplierJson.Parse(reply), status) + "."
			});
		}
	}

	/// <summary>
	/// For {"description":"Bad request.","messages":["a","b"]} the result is "Bad request: a; b". A
	/// missing or non-object body gives just the status text.
	/// </summary>
	private static string Describe(JsonElement? root, int status)
	{
		if (root is not { ValueKind: JsonValueKind.Object } r)
		{
			return "ошибка " + status;
		}
		List<string> messages = SupplierJson.Property(r, "messages") is { ValueKind: JsonValueKind.Array } list
			? list.EnumerateArray().Select(m => m.ToString().Trim()).Where(m => m.Length > 0).ToList()
			: [];
		var code = SupplierJson.Str(r, "description")?.Trim().TrimEnd('.') ?? SupplierJson.Str(r, "code") ?? "ошибка " + status;
		return messages.Count > 0 ? code + ": " + string.Join("; ", messages) : code;
	}

	/// <summary>Названия статусов строк заказа по их кодам.</summary>
	private async Task<Dictionary<int, string>> StatusesAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
	{
		// Rows need a numeric code and a name. If codes repeat, the first row's name is kept.
		return SupplierJson.Rows(await CallAsync(settings, HttpMethod.Get, "api/v1/orderitemstatuscodes", [], null, log, cancel))
			.Where(s => int.TryParse(SupplierJson.Str(s, "code"), out _) && SupplierJson.Str(s, "name") is not null)
			.GroupBy(s => int.Parse(SupplierJson.Str(s, "code")!, CultureInfo.InvariantCulture))
			.ToDictionary(g => g.Key, g => SupplierJson.Str(g.First(), "name")!.Trim());
	}

	/// <summary>Код предложения — идентификатор цены и код склада через «|».</summary>
	internal static (string Stock, string Location) Offer(string stockId)
	{
		// Splits at the first '|', so "17|A1" gives ("17", "A1"). Text without '|' gives an empty
		// location. This reverses the id built at the end of ParseOffer.
		var separator = stockId.IndexOf('|');
		return separator < 0 ? (stockId, "") : (stockId[..separator], stockId[(separator + 1)..]);
	}

	/// <summary>Карточка в строке прайс-поиска или заказа лежит внутри article, иначе это сама строка.</summary>
	private static JsonElement ArticleOf(JsonElement item) =>
		SupplierJson.Property(item, "article") is { ValueKind: JsonValueKind.Object } article ? article : item;

	private static List<SupplierChoice> Agreements(JsonElement root)
	{
		// A missing isActive counts as active. The label is the description (or the code), then
		// the group in parentheses, then the enabled ways after a dash.
		return SupplierJson.Rows(root).Where(a => SupplierJson.Str(a, "code") is not null && SupplierJson.Str(a, "isActive") != "false")
			.Select(a =>
			{
				var ways = new[] { SupplierJson.Str(a, "isEnabledPickup") == "true" ? "самовывоз" : null, SupplierJson.Str(a, "isEnabledDelivery") == "true" ? "доставка" : null }.OfType<string>().ToList();
				return new SupplierChoice(SupplierJson.Str(a, "code")!.Trim(),
					(SupplierJson.Str(a, "description")?.Trim() is { Length: > 0 } description ? description : SupplierJson.Str(a, "code")!.Trim())
					+ (SupplierJson.Str(a, "agreementGroup")?.Trim() is { Length: > 0 } group ? " (" + group + ")" : "") + (ways.Count > 0 ? " — " + string.Join(", ", ways) : ""));
			}).ToList();
	}

	/// <summary>Предложения прайс-поиска, сгруппированные по карточкам; срок прихода — для выбранного адреса доставки.</summary>
	internal static List<SupplierPart> ParseSearch(IReadOnlyList<JsonElement> cards, JsonElement prices, string? address)
	{
		// Price rows are matched to cards by trimmed id. Rows for unknown ids are dropped, and so
		// are cards left with no valid offer.
		var byId = cards.ToDictionary(c => SupplierJson.Str(c, "id")!.Trim(), c => c);
		return SupplierJson.Rows(prices).Where(p => SupplierJson.Str(p, "articleId") is { } id && byId.ContainsKey(id.Trim()))
			.GroupBy(p => SupplierJson.Str(p, "articleId")!.Trim())
			.Select(g =>
			{
				var card = byId[g.Key];
				return new SupplierPart(SupplierJson.Str(card, "code")!.Trim(), SupplierJson.Str(card, "tradeMarkName")?.Trim(), SupplierJson.Str(card, "name")?.Trim(), g.Select(p => ParseOffer(p, address)).OfType<SupplierOffer>().ToList());
			}).Where(p => p.Offers.Count > 0).ToList();
	}

	private static SupplierOffer? ParseOffer(JsonElement row, string? address)
	{
		// A row without an id or with a missing, zero or negative price yields no offer.
		var price = SupplierParsing.Kopecks(SupplierJson.Property(row, "price") is { } p
			? SupplierJson.Str(p, "value")
			: null);
		if (SupplierJson.Str(row, "id")?.Trim() is not { Length: > 0 } priceId || price is null or <= 0)
		{
			return null;
		}

		var quantity = SupplierJson.Property(row, "quantity").GetValueOrDefault();
		var addInfo = SupplierJson.Property(row, "addInfo").GetValueOrDefault();
		// Stock is set only for a positive available amount. Otherwise it stays null, not zero.
		var available = SupplierParsing.Number(SupplierJson.Str(quantity, "available")) is decimal units && units > 0
			? Qty.FromUnits(units) : (long?)null;
		// A multiplicity above 1 becomes the order step. Otherwise the fixed 1000L is used.
		var step = SupplierParsing.Number(SupplierJson.Str(quantity, "multiplicity")) is decimal times && times > 1
			? Qty.FromUnits(times) : 1000L;
		var location = SupplierJson.Str(row, "locationCode")?.Trim() ?? "";

		DateTime? arrival = null;
		// Takes the first parsable delivery date for the chosen address, or for any address when
		// address is null. If none is found, shippingDateTime is used.
		if (SupplierJson.Property(row, "deliveryDateTimes") is { ValueKind: JsonValueKind.Array } ds)
		{
			arrival = SupplierJson.Rows(ds)
				.Where(d => address is null || SupplierJson.Str(d, "deliveryAddressCode")?.Trim() == address)
				.Select(d => Utc(SupplierJson.Str(d, "deliveryDateTime"))).FirstOrDefault(d => d is not null);
		}
		arrival ??= Utc(SupplierJson.Str(row, "shippingDateTime"));

		List<string> notes = [];
		if (location.Length > 0)
		{
			notes.Add("склад " + location + (SupplierJson.Str(addInfo, "city")?.Trim() is { Length: > 0 } city ? ", " + city : ""));
		}
		// A minimum above 1 becomes a note formatted without decimals, for example "от 5 шт".
		if (SupplierParsing.Number(SupplierJson.Str(quantity, "minimum")) is decimal floor && floor > 1)
		{
			notes.Add($"от {floor:0} шт");
		}
		if (SupplierJson.Str(addInfo, "isSale") == "true")
		{
			notes.Add("распродажа");
		}
		if (SupplierJson.Str(addInfo, "isReturnAllowed") == "false")
		{
			notes.Add("без возврата");
		}
		if (SupplierJson.Str(addInfo, "comment")?.Trim() is { Length: > 0 } comment)
		{
			notes.Add(comment);
		}

		// The offer id joins the price id and location with '|', which Offer splits back apart.
		// Notes are joined with " · ".
		return new SupplierOffer(priceId + "|" + location, price.Value, available, null, arrival, step,
			notes.Count > 0 ? string.Join(" · ", notes) : null, SupplierJson.Str(row, "isRepaired") == "true");
	}

	/// <summary>
	/// Text without an offset is read as UTC, and the value is then returned in local time. Null or
	/// unparsable text gives null.
	/// </summary>
	private static DateTime? Utc(string? text) =>
		DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value.ToLocalTime() : null;

	/// <summary>Заказы с их строками; статусы строк берутся из справочника кодов.</summary>
	internal static List<SupplierOrder> ParseOrders(IReadOnlyList<JsonElement> orders, IReadOnlyDictionary<int, string> statuses)
	{
		// Orders without an id are skipped. An order with no orderItems gets an empty line list.
		return orders.Where(o => SupplierJson.Str(o, "id")?.Trim() is { Length: > 0 })
			.Select(o => new SupplierOrder(SupplierJson.Str(o, "id")!.Trim(), Utc(SupplierJson.Str(o, "createDateTime")), null,
				(SupplierJson.Property(o, "orderItems") is { } lines ? SupplierJson.Rows(lines) : [])
					.Select(i =>
					{
						var article = ShateMClient.ArticleOf(i);
						var quantity = SupplierParsing.Quantity(SupplierJson.Str(i, "quantity")) ?? 0;
						// Lines without an article code or with a quantity of zero or less are
						// dropped.
						if (SupplierJson.Str(article, "code")?.Trim() is not { } code
							|| quantity <= 0)
						{
							return null;
						}
						var shipped = SupplierParsing.Quantity(SupplierJson.Str(i, "quantityShipped")) ?? 0;
						// A known code gives its name and an unknown code gives "статус N". A
						// missing or non-numeric code gives null.
						string? statusText = int.TryParse(SupplierJson.Str(i, "statusCode"), out var status)
							? (statuses.GetValueOrDefault(status) ?? "статус " + status)
							: null;
						// A missing price becomes 0. The line counts as fully shipped once the
						// shipped quantity reaches the ordered quantity.
						return new SupplierOrderLine(code, SupplierJson.Str(article, "tradeMarkName")?.Trim(), SupplierJson.Str(article, "name")?.Trim() ?? code, quantity, SupplierParsing.Kopecks(SupplierJson.Str(i, "price")) ?? 0, statusText, null, shipped >= quantity);
					})
					.OfType<SupplierOrderLine>().ToList())).ToList();
	}
}
