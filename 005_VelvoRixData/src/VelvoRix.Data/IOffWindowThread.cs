using System;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace VelvoRix.Data;

/// <summary>
/// Переход обращений к БД с потока окна на пул потоков: интерцепторы EF Core
/// перед открытием соединения и выполнением команды переносят продолжение
/// на пул, если вызов пришёл с потока окна.
/// </summary>
public static class OffWindowThread
{
    /// <summary>Managed ID потока окна; -1 — поток ещё не отмечен.</summary>
    private static volatile int _windowThread = -1;

    /// <summary>Отмечает текущий поток как поток окна.</summary>
    public static void MarkWindowThread() => _windowThread = Environment.CurrentManagedThreadId;

    public static IInterceptor[] Interceptors { get; } = [new Connections(), new Commands()];

    internal static bool InWindowThread => Environment.CurrentManagedThreadId == _windowThread;

    internal static LeaveAwaitable Leave() => default;

    internal readonly struct LeaveAwaitable : ICriticalNotifyCompletion
    {
        public LeaveAwaitable GetAwaiter() => this;
        public bool IsCompleted => !InWindowThread;
        public void GetResult()
        {
        }

        /// <summary>Продолжение переносится на пул потоков; <c>UnsafeOnCompleted</c>
        /// при этом не переносит ExecutionContext.</summary>
        public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(static c => c(), continuation, false);
        public void UnsafeOnCompleted(Action continuation) => ThreadPool.UnsafeQueueUserWorkItem(static c => c(), continuation, false);
    }

    private sealed class Connections : DbConnectionInterceptor
    {
        public override async ValueTask<InterceptionResult> ConnectionOpeningAsync(
            DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
        {
            await Leave();
            return result;
        }
    }

    private sealed class Commands : DbCommandInterceptor
    {
        public override async ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
            DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        {
            await Leave();
            return result;
        }

        public override async ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
            DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            await Leave();
            return result;
        }

        public override async ValueTask<InterceptionResult<object>> ScalarExecutingAsync(
            DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default)
        {
            await Leave();
            return result;
        }
    }
}
