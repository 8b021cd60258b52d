/*
 * Editor dialog that collects free text for one client and, on submit, passes that client's id and
 * the text to the message service's write call.
 */
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
namespace VelvoRix.App.ViewModels;

public partial class MessageWriteViewModel : EditorViewModel
{
    readonly ClientMessageService messages;
    readonly Client client;
    public MessageWriteViewModel(ClientMessageService messages, Client client) { this.messages = messages; this.client = client; }
    public override string Title => "Сообщение в МАКС: " + client.Name;
    public override string SubmitCaption => "Отправить";
    [ObservableProperty] string? text;
    protected override async Task SaveAsync()
    {
        // The null-forgiving operator only silences the compiler, so text never entered reaches
        // WriteAsync as null.
        await messages.WriteAsync(client.Id, Text!);
    }
}
