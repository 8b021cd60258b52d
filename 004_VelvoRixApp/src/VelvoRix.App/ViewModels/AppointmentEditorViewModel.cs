using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Запись к нам: усадил — посадил на пост, день свободен — поставил время и мастера,
/// телефон — узнал, есть ли клиент в базе.
/// </summary>
public partial class AppointmentEditorViewModel : EditorViewModel
{
    private readonly OrderServices _s;

    /// <summary>Можно ли надиктовать запись: только новая, с готовым распознаванием и микрофоном.</summary>
    public bool CanSay => _appointment == null
                          && !IsReadOnly
                          && _s.Speech.IsReady
                          && MicRecorder.HasMicrophone;

    // ─── Говорит словами ─────────────────────────────────────────────────

    /// <summary>То, что мастер сказал или вписал.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ParseSaidCommand))]
    private string? _said;

    /// <summary>Что получилось разобрать и раскладывать.</summary>
    [ObservableProperty] private string? _saidResult;

    private bool HasSaid => !string.IsNullOrWhiteSpace(Said);

    /// <summary>Разбирает слова и раскладывает всё по полям.</summary>
    [RelayCommand(CanExecute = nameof(HasSaid))]
    private async Task ParseSaidAsync()
    {
        SaidResult = "Разбираю…";

        try
        {
            var said = await _s.VoiceBooking.ParseAsync(Said);

            if (said.Day != null) Date = said.Day.Value;
            if (said.Time != null) TimeText = WorkingHours.Format(said.Time.Value);

            // Клиент нашёлся в базе — берём его целиком: и телефон, и машину.
            if (said.ClientId != null)
            {
                var client = await _s.Clients.GetAsync(said.ClientId.Value);
                await SetClientAsync(client, said.CarId);

                // Машина названа словами, а у клиента такой нет — показываем это мастеру.
                if (said.CarId == null && !string.IsNullOrEmpty(said.CarText))
                {
                    MarkToldCar(said.CarText);
                }
            }
            else
            {
                // В базе не нашлось — раскладываем в новую карточку.
                if (said.ClientName != null) ClearClient();
                ClientName = said.ClientName ?? ClientName;
                Phone = said.Phone ?? Phone;
                CarText = said.CarText ?? CarText;
            }

            Reason = said.Reason;

            SaidResult = said.ByModel
                ? "Заполнено по словам — проверьте и сохраните."
                : "День и время проставлены, слова — в причине обращения. Проверьте и сохраните.";
        }
        catch (ServiceException x)
        {
            SaidResult = x.Message;
        }
    }

    // ─── Телефон: есть ли такой в базе ─────────────────────────────────

    private readonly Debouncer _phoneCheck = new(TimeSpan.FromMilliseconds(300));

    /// <summary>Кто с этим номером уже есть в базе; пусто — совпадений нет.</summary>
    [ObservableProperty] private string? _phoneMatchText;
    [ObservableProperty] private string _phoneMatchAction = "Выбрать";
    private List<Client> _phoneClients = new();

    /// <summary>Подсказка, что названной машины у клиента нет.</summary>
    [ObservableProperty] private string? _carHint;

    private async Task CheckPhoneAsync()
    {
        // Снимок введённого: после awaitов поле могло измениться — тогда не показываем,
        // чтобы строка с телефоном не отставала от нажатия «Выбрать».
        var typed = Phone;

        try
        {
            // Ищем, только когда введено похожее на полный номер.
            var found = SearchNormalizer.QueryKey(typed).Length < 10
                ? new List<Client>()
                : await _s.Clients.FindByPhoneAsync(0, typed);

            var cars = found is { Count: 1 }
                ? await _s.Clients.GetCarsAsync(found[0].Id)
                : new List<Car>();

            if (typed != Phone) return;            // проверка устарела

            _phoneClients = found;
            PhoneMatchAction = found.Count > 1 ? "Выбрать…" : "Выбрать";
            PhoneMatchText = found is not { Count: 1 } and not []
                ? "Этот номер есть в базе у нескольких клиентов: "
                  + string.Join(", ", found.Select(c => c.Name))
                : found is [var match]
                    ? $"Этот номер есть в базе: {match.Name}"
                      + (cars.Count == 0 ? "" : ", " + string.Join(", ", cars.Select(c => c.Title)))
                    : null;
        }
        catch (Exception x)
        {
            Serilog.Log.Warning(x, "The number of a record was not checked");
        }
    }

    [RelayCommand]
    private async Task TakePhoneClientAsync()
    {
        int? carId = null;
        Client client;

        if (_phoneClients is [var one])
            client = one;
        else if (await ClientSelectViewModel.PickWithCarAsync(_s.Clients, Phone) is { } picked)   // ищем по телефону
            (client, carId) = picked;
        else
            return;

        // Машину не выбрали — ищем у клиента ту, что мастер назвал словами.
        var told = CarText?.Trim();

        carId ??= CarTextParser.Find(await _s.Clients.GetCarsAsync(client.Id),
                                     await _s.Catalog.GuessAsync(told))?.Id;

        await SetClientAsync(client, carId);

        // Названной машины у клиента нет — сбрасываем выбор и показываем подсказку.
        if (carId == null && !string.IsNullOrEmpty(told)) MarkToldCar(told);
    }

    /// <summary>Машина назвалась словами, а такой у клиента нет.</summary>
    private void MarkToldCar(string told)
    {
        SelectedCar = null;
        CarHint = "Со слов: «" + told + "». Такой машины у клиента нет: выберите её в списке или добавьте новую.";
    }

    private readonly Appointment? _appointment;
    private readonly int? _workOrderId;
    // Мастер записи — помним его и при смене дня.
    private int? _employeeId;
    private bool _ready;

    private AppointmentEditorViewModel(OrderServices services, List<Post> posts,
        Appointment? appointment, Post post, DateTime start, AppointmentPrefill? prefill)
    {
        _s = services;
        _appointment = appointment;
        _workOrderId = prefill?.WorkOrderId;
        _employeeId = appointment?.EmployeeId ?? prefill?.EmployeeId;

        Posts = PostOrderService.Sort(posts.Where(p => p.IsActive || p.Id == post.Id));
        SelectedPost = Posts.FirstOrDefault(p => p.Id == post.Id);
        Date = start.Date;
        _duration = appointment?.DurationMinutes ?? 60;
        TimeText = start.ToString("HH:mm");
        ClientName = appointment?.ClientName;
        Phone = appointment?.Phone ?? prefill?.Phone;
        CarText = appointment?.CarText;
        Reason = appointment?.Reason ?? prefill?.Reason;
    }

    public static async Task<AppointmentEditorViewModel> CreateAsync(OrderServices services,
        List<Post> posts, Appointment? appointment, Post post, DateTime start,
        AppointmentPrefill? prefill = null)
    {
        var editor = new AppointmentEditorViewModel(services, posts, appointment, post, start, prefill);

        var client = appointment?.Client ?? prefill?.Client;
        if (client != null)
        {
            await editor.SetClientAsync(client, appointment?.CarId ?? prefill?.Car?.Id);
        }
        else
        {
            await editor.CheckPhoneAsync();
        }

        await editor.LoadPerformersAsync();
        editor._ready = true;                                     // дальше день/мастер — уже вручную
        return editor;
    }

    /// <summary>Предлагаемое начало новой записи по часам работы.</summary>
    public static DateTime SuggestStart(WorkingHours hours, DateTime now) => hours.SuggestStart(now);

    public override bool IsReadOnly
        => _s.Session.IsOfficePc
           || _s.Session.IsLimited && _appointment != null
              && _appointment.CreatedById != _s.Session.EmployeeId;

    public override string Title => _appointment != null
        ? $"Запись {_appointment.Start:dd.MM.yyyy HH:mm}"
        : "Новая запись";

    public List<Post> Posts { get; }
    public override double DialogWidth => 640;

    /// <summary>Сохранённая запись.</summary>
    public Appointment? Saved { get; private set; }

    // ─── Наряд ───────────────────────────────────────────────────────

    private int? LinkedOrderId => _workOrderId ?? _appointment?.WorkOrderId;

    public string? OrderText => LinkedOrderId is int id ? $"Запись по наряду № {id}" : null;
    public string OpenOrderCaption => $"Открыть наряд № {LinkedOrderId}";

    [RelayCommand]
    private async Task OpenOrderAsync()
    {
        if (LinkedOrderId is int id) await OrderPages.OpenAsync(_s, id);
    }

    [ObservableProperty] private Post? _selectedPost;

    [ObservableProperty] private DateTime? _date;

    partial void OnDateChanged(DateTime? value)
    {
        if (_ready) ReloadPerformers();
    }

    /// <summary>Начало и конец — отдельными полями: видно, на сколько записали.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DurationText))] private string _timeText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DurationText))] private string _endTimeText = "";

    private int _duration;

    partial void OnTimeTextChanged(string value)
    {
        if (Minutes(value) is not { } start) return;

        // Сдвинули начало — конец едет за ним, длительность та же.
        _movingEnd = true;
        EndTimeText = WorkingHours.Format(TimeSpan.FromMinutes(Math.Min(start + _duration, 24 * 60)));
        _movingEnd = false;
    }

    partial void OnEndTimeTextChanged(string value)
    {
        // Конец, выставленный под начало, не считается новой длительностью.
        if (_movingEnd) return;
        if (Minutes(TimeText) is { } start && Minutes(value) is { } end && end > start)
            _duration = end - start;
    }

    private bool _movingEnd;

    public string DurationText => Minutes(TimeText) is { } start
                               && Minutes(EndTimeText) is { } end && end > start
        ? FormatLength(end - start) : "";

    private static int? Minutes(string text)
    {
        try { return (int)WorkingHours.ParseTime(text, "Время").TotalMinutes; }
        catch (ServiceException) { return null; }
    }

    private static string FormatLength(int minutes)
    {
        var hours = minutes / 60;
        var left = minutes % 60;
        return hours == 0 ? $"{left} мин" : left == 0 ? $"{hours} ч" : $"{hours} ч {left} мин";
    }

    /// <summary>Первая пустышка — сохраняется как без мастера.</summary>
    private static readonly EmployeeChoice Nobody = new(null, "— не назначен —");

    // Почему мастера нет — иначе у пустого списка непонятно.
    [ObservableProperty] private string? _performersHint;

    [ObservableProperty] private List<EmployeeChoice> _performers = new() { Nobody };
    [ObservableProperty] private EmployeeChoice? _selectedPerformer;

    partial void OnSelectedPerformerChanged(EmployeeChoice? value)
    {
        if (_ready && value != null) _employeeId = value.Id;
    }

    /// <summary>На день записи выходы и отгулы у мастеров свои — список пересчитываем.</summary>
    private async void ReloadPerformers() => await LoadPerformersAsync();

    private async Task LoadPerformersAsync()
    {
        // Мастер работает только в свою смену; в выходной и во время отгула его нет в списке.
        var onShift = await _s.Shifts.OnShiftAsync(Date ?? DateTime.Today);

        var choices = new List<EmployeeChoice> { Nobody };
        choices.AddRange(onShift.Select(e => new EmployeeChoice(e.Id, e.FullName)));

        // Запись переносят на другой день — и мастера подставляют свои: прежний может
        // быть не в смене, и тогда в списке не окажется той строки, что выбрана, — и
        // сохранится «без мастера», хотя на поле остался он. Не теряем его молча.
        if (_employeeId is { } id && onShift.All(e => e.Id != id)
            && (await _s.Employees.GetAllAsync()).FirstOrDefault(e => e.Id == id) is { } staff)
        {
            choices.Add(new EmployeeChoice(id, staff.FullName + " (не в смене)"));
        }

        Performers = choices;
        SelectedPerformer = choices.FirstOrDefault(c => c.Id == _employeeId) ?? Nobody;
        PerformersHint = onShift.Count == 0
            ? "В этот день в графике смен никого нет — заполните раздел «График смен»."
            : null;
    }

    private async Task SetClientAsync(Client client, int? carId)
    {
        CarHint = null;
        Client = client;
        var cars = await _s.Clients.GetCarsAsync(client.Id);
        Cars = QuickAdd.WithNewCar(cars);
        SelectedCar = cars.FirstOrDefault(c => c.Id == carId) ?? cars.FirstOrDefault();
    }

    /// <summary>Текст для мастера про машину из журнала работ. Пусто, если истории нет.</summary>
    [ObservableProperty] private string? _historyHint;

    /// <summary>Подсказка по истории работ для выбранной машины.</summary>
    private async void LoadHistoryHint(Car? car)
    {
        HistoryHint = null;
        if (car is not { Id: > 0 } chosen) return;
        try
        {
            // Считали — но пока шли, мастер мог выбрать другую машину или стереть запись:
            // не показываем прогноз устаревшей.
            var hint = (await _s.CarHistory.ForCarAsync(chosen.Id)).Hint();
            if (SelectedCar?.Id == chosen.Id)
                HistoryHint = hint == null ? null : "По истории — " + hint;
        }
        catch (Exception x)
        {
            Serilog.Log.Warning(x, "The history of the car of a record was not counted");
        }
    }

    [ObservableProperty] private Car? _selectedCar;

    partial void OnSelectedCarChanged(Car? oldValue, Car? newValue)
    {
        if (newValue is { Id: > 0 }) CarHint = null;         // выбрали — больше не «со слов»

        if (newValue == QuickAdd.NewCar)
        {
            AddCar(oldValue);
            return;
        }

        LoadHistoryHint(newValue);
    }

    /// <summary>Машину добавляем к этому клиенту — в списке она появится сразу.</summary>
    private async void AddCar(Car? previous)
    {
        var car = Client == null ? null : await QuickAdd.AddCarAsync(_s, Client);

        if (car != null && Client != null)
            Cars = QuickAdd.WithNewCar(await _s.Clients.GetCarsAsync(Client.Id));

        SelectedCar = car == null ? previous : Cars.FirstOrDefault(c => c.Id == car.Id);
    }

    // ─── Клиент ────────────────────────────────────────────────────

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasClient), nameof(ClientCaption))]
    private Client? _client;

    [ObservableProperty] private List<Car> _cars = new();
    [ObservableProperty] private string? _clientName;
    [ObservableProperty] private string? _phone;

    [ObservableProperty]
    private string? _carText;

    [ObservableProperty] private string? _reason;

    partial void OnPhoneChanged(string? value)
    {
        if (_ready) _phoneCheck.Run(CheckPhoneAsync);
    }

    public bool HasClient => Client != null;

    public string ClientCaption => Client is { } c
        ? $"{c.Name}  {c.Phone}"
        : "не выбран — впишите со слов ниже";

    [RelayCommand]
    private async Task ChooseClientAsync()
    {
        if (await ClientSelectViewModel.PickWithCarAsync(_s.Clients) is { } picked)
            await SetClientAsync(picked.Item1, picked.Item2);
    }

    [RelayCommand]
    private void ClearClient()
    {
        Client = null;
        Cars = new List<Car>();
        SelectedCar = null;
        CarHint = null;
    }

    protected override async Task SaveAsync()
    {
        if (Minutes(TimeText) is not int startMinutes)
            throw new ServiceException("Время начала — в виде 09:30.");
        if (Minutes(EndTimeText) is not int endMinutes)
            throw new ServiceException("Время окончания — в виде 10:30.");
        if (endMinutes <= startMinutes)
            throw new ServiceException("Время окончания — позже начала.");
        if (SelectedPost == null) throw new ServiceException("Выберите пост.");

        Saved = await _s.Appointments.SaveAsync(new AppointmentData(
            _appointment?.Id ?? 0,
            SelectedPost.Id,
            (Date ?? DateTime.Today).Date.AddMinutes(startMinutes),
            endMinutes - startMinutes,
            Client?.Id,
            Client is { } && SelectedCar is { Id: > 0 } car ? car.Id : null,
            Client == null ? ClientName : null,
            Client == null ? Phone : null,
            Client == null ? CarText : null,
            Reason,
            SelectedPerformer?.Id,
            WorkOrderId: _workOrderId)
        { Version = _appointment?.Version });
    }
}
