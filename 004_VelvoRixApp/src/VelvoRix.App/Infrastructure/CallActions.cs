using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using VelvoRix.App.ViewModels;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Быстрые действия по звонку: вывести главное окно к себе и сразу открыть нужную карточку.
/// </summary>
public static class CallActions
{
	/// <summary>
	/// Resolved from the container on every access, not cached.
	/// </summary>
	private static OrderServices Orders => App.Services.GetRequiredService<OrderServices>();

	public static void BringToFront()
	{
		if (Application.Current.MainWindow is not { } window) return;
		// A minimized window is maximized rather than restored to its earlier size, since Activate
		// alone would leave it minimized.
		if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Maximized;
		window.Activate();
	}

	/// <summary>
	/// Если сейчас открыто модальное окно, открытое в главном окне остаётся <b>под</b> ним — об этом надо сказать.
	/// </summary>
	private static void BehindOpenWindow(string what)
	{
		// True while a modal dialog runs on this thread; only then does the opened page stay
		// hidden behind it.
		if (ComponentDispatcher.IsThreadModal)
			Dialogs.Info($"{what} открыта в главном окне программы — за открытым сейчас окном. Закройте его (сохранив, если нужно), и она будет перед вами.");
	}

	public static async Task OpenOrderAsync(int orderId)
	{
		BringToFront();
		await OrderPages.OpenAsync(Orders, orderId);
	}

	/// <summary>
	/// Записать по звонку с выбором времени: раздел «Запись» главного окна открывается с заготовкой записи на этого клиента или номер.
	/// </summary>
	public static async Task BookFromCallAsync(Client? client, string number)
	{
		BringToFront();
		// Booking needs at least one active post, so warn and stop before navigating.
		if (!(await Orders.Posts.ListAsync()).Any(p => p.IsActive))
		{
			Dialogs.Warning("Сначала заведите посты: Настройки → Запись.");
			return;
		}
		var who = client is null ? "по звонку с номера " + number : "по звонку: " + client.Name;
		// The draft carries either the client or, when there is none, the raw number, never both.
		WeakReferenceMessenger.Default.Send(new NavigateMessage("Запись", 0, new PendingBooking(new(client, null, null, null, null, client is null ? number : null), who)));
		// Sent before the check so navigation happens even when a modal window covers the result.
		BehindOpenWindow("«Запись» с выбором времени");
	}

	/// <summary>
	/// Записать по звонку сразу в редакторе записи — на первый активный пост и предложенное время.
	/// </summary>
	public static async Task BookAsync(Client? client, string number)
	{
		BringToFront();
		var s = Orders;
		var posts = await s.Posts.ListAsync();
		var post = posts.FirstOrDefault(p => p.IsActive);
		if (post is null)
		{
			Dialogs.Warning("Сначала заведите посты: Настройки → Запись.");
			return;
		}
		var start = AppointmentEditorViewModel.SuggestStart(await s.WorkingHours.GetAsync(), s.Clock.Now);
		var dialog = await AppointmentEditorViewModel.CreateAsync(s, posts, null, post, start, new(client, null, null, null, null, client is null ? number : null));
		// Confirms only when the dialog returned true and produced a saved appointment.
		if (EditDialog.Open(dialog) && dialog.Saved is { } appointment)
			Dialogs.Info($"Записано на {appointment.Start:dd.MM.yyyy HH:mm}, {dialog.SelectedPost?.Name}. Запись видна в разделе «Запись».");
	}

	/// <summary>Создать карточку с этим номером — когда звонящего нет в учёте.</summary>
	public static void NewClient(string number)
	{
		BringToFront();
		var editor = new ClientEditorViewModel(App.Services.GetRequiredService<ClientService>(), null) { Phone = number };
		// The card opens only for a client that was actually saved.
		if (EditDialog.Open(editor) && editor.Saved is { } client) OpenClient(client.Id);
	}

	/// <summary>Карточка клиента — в разделе «Справочники» основного окна.</summary>
	public static void OpenClient(int clientId)
	{
		BringToFront();
		WeakReferenceMessenger.Default.Send(new NavigateMessage("Справочники", ReferencesPageViewModel.ClientsTab, new ClientRef(clientId)));
		BehindOpenWindow("Карточка клиента");
	}
}
