using VelvoRix.Services;
using VelvoRix.Services.Orders;

namespace VelvoRix.App.ViewModels;

/// <summary>One row of the client/date finder grid.</summary>
public sealed record FinderRow(string Badge, string Title, string Detail,
    string Right, ClientListItem? Client, WorkOrderListItem? Order)
{
    /// <summary>Whether the row can actually be acted on.</summary>
    public bool CanAct { get; init; }

    /// <summary>Whether a call can be made from the row.</summary>
    public bool CanCall { get; init; }
}
