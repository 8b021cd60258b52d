using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Основа форм правки: заголовок, текст ошибки проверки, команды «подтвердить»/«отменить».</summary>
public abstract partial class EditorViewModel : ObservableObject
{
    private readonly BusyGate _saving = new();

    public abstract string Title { get; }

    /// <summary>Служебный бейдж у заголовка.</summary>
    public virtual string? TitleBadge => null;
    public virtual object? TitleTone => null;

    /// <summary>Ширина окна — широкие формы (наборы заказа, карточка клиента) переопределяют.</summary>
    public virtual double DialogWidth => 560;

    /// <summary>Подпись кнопки подтверждения: «Сохранить» у большинства форм; мастера заводят «Создать» и т.п.</summary>
    public virtual string SubmitCaption => "Сохранить";

    /// <summary>Есть ли кнопка отмены.</summary>
    public virtual bool CanCancel => true;

    /// <summary>Только просмотр: оператор журнала открывает строку, читает, закрывает.</summary>
    public virtual bool IsReadOnly => false;

    public string CancelCaption => IsReadOnly ? "Закрыть" : "Отмена";

    /// <summary>Текст ошибки под формой.</summary>
    [ObservableProperty]
    private string? error;

    /// <summary>Сохранение идёт — не дать жать то же самое дважды.</summary>
    public bool IsSaving => _saving.IsBusy;

    /// <summary>Поля доступны, пока форма не только для просмотра и не идёт сохранение.</summary>
    public bool IsFormEnabled => !IsReadOnly && !IsSaving;

    /// <summary>Проверка + сохранение; <c>false</c> — остаться в форме.</summary>
    public async Task<bool> TrySaveAsync()
    {
        // A second press while a save is running returns false at once, so the form stays open and
        // SaveAsync is not run twice.
        if (!_saving.TryEnter()) return false;
        // Raised only after the gate is taken, so bindings on IsSaving and IsFormEnabled disable
        // the form for the whole save.
        SavingChanged();
        try
        {
            try { await SaveAsync(); }
            catch (PermissionRequiredException e)
            {
                // If permission is refused, the original exception propagates. The retry runs
                // once, and a second permission request from it is not asked again.
                if (!await Permit.AskAsync(e)) throw;
                await SaveAsync();
            }
            // The previous error text is cleared only after a successful save.
            Error = null;
            return true;
        }
        catch (ServiceException e)
        {
            Error = e.Message;
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps the form open without setting an error.
            return false;
        }
        finally
        {
            // The gate is always released, even when an exception propagates, so the form does not
            // stay disabled.
            _saving.Leave();
            SavingChanged();
        }
    }

    private void SavingChanged()
    {
        OnPropertyChanged(nameof(IsSaving));
        OnPropertyChanged(nameof(IsFormEnabled));
    }

    /// <summary>Проверка и запись; ошибка проверки — <see cref="ServiceException"/>.</summary>
    protected abstract Task SaveAsync();

    public event Action? SubmitRequested;

    /// <summary>
    /// This only raises the event. Nothing is saved here unless a subscriber calls TrySaveAsync.
    /// </summary>
    [RelayCommand]
    protected void Submit() => SubmitRequested?.Invoke();
}
