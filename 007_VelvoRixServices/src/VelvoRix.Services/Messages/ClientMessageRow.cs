/*
 * Pairs a stored client message with its client's name and phone for display lists.
 */
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Messages;

public sealed record ClientMessageRow(ClientMessage Message, string Client, string Phone);
