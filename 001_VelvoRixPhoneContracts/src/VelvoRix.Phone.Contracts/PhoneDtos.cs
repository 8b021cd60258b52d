/*
 * Immutable records carrying an optional order id, a create-new flag and a list of open items.
 */
namespace VelvoRix.Phone.Contracts;

using System.Collections.Generic;

public sealed record RecordOrderRequest(int? UseOrderId, bool CreateNew);

public sealed record RecordOrderDto(int? OrderId, IReadOnlyList<OrderListItemDto> Open);
