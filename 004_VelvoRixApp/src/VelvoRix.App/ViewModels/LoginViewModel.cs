/*
 * Drives the login screen. LoadAsync fetches the organization name, the master on shift at the
 * clock's current time and the login employees, then lists them with the on-shift master first and
 * preselected. The Login command signs in the selected employee with the entered PIN. Success
 * raises CloseRequested with true; a wrong PIN or a ServiceException sets Error and raises
 * PinRejected. Until LoadAsync runs, the list is empty and nothing is selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels
{
    /// <summary>Мастер на экране входа: сотрудник + его смена — чтобы в списке были видны на линии.</summary>
    public sealed record LoginMaster(Employee Employee, bool OnShift)
    {
        /// <summary>Полное имя сотрудника.</summary>
        public string Name => Employee.FullName;

        /// <summary>В какой мастер сейчас должности (слесарь, приёмщик, директор и т.д.).</summary>
        public string Position => Employee.Position?.Name;
        /// <summary>
        /// Returning the full name lets a control that renders the record as text show the
        /// employee's name.
        /// </summary>
        public override string ToString() => Employee.FullName;
    }

    public partial class LoginViewModel : ObservableObject
    {
        private readonly EmployeeService _employees;
        private readonly OrganizationService _organizations;
        private readonly AuthService _auth;
        private readonly ShiftService _shifts;
        private readonly Data.IClock _clock;

        public LoginViewModel(EmployeeService employees, OrganizationService organizations,
            AuthService auth, ShiftService shifts, Data.IClock clock)
        {
            _employees = employees;
            _organizations = organizations;
            _auth = auth;
            _shifts = shifts;
            _clock = clock;
            Masters = new List<LoginMaster>();
            Pin = "";
        }

        [ObservableProperty] private List<LoginMaster> _masters;
        [ObservableProperty] private LoginMaster _selectedMaster;
        [ObservableProperty] private string _organizationName;
        /// <summary>Текст ошибки для шапки и ПИН-попапа.</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
        private string _error;
        /// <summary>Есть ли ошибка — управляет видимостью блока сообщения в шапке.</summary>
        public bool HasError => !string.IsNullOrEmpty(Error);
        /// <summary>PIN из ввода экрана входа.</summary>
        public string Pin { get; set; }
        /// <summary>PIN принят.</summary>
        public event System.Action<bool> CloseRequested;
        /// <summary>Вход не удался.</summary>
        public event System.Action PinRejected;

        public async Task LoadAsync()
        {
            Organization org = await _organizations.GetAsync();
            OrganizationName = org?.Name;
            // Кто сейчас на смене
            int? onShift = await _shifts.MasterOnShiftAsync(_clock.Now);
            List<Employee> all = await _employees.GetLoginsAsync();
            // When no one is on shift, onShift is null and the comparison is false for every
            // employee. Sorting by a bool in descending order puts true first, and because the
            // LINQ sort is stable the service's order is kept among the rest.
            Masters = all.Select(e => new LoginMaster(e, e.Id == onShift))
                         .OrderByDescending(m => m.OnShift) // кто на смене — наверх
                         .ToList();
            // With no employees this is null, and Login then asks the user to choose a master.
            SelectedMaster = Masters.FirstOrDefault();
        }

        [RelayCommand]
        private async Task Login()
        {
            if (SelectedMaster == null) { Error = "Выберите мастера."; return; }
            try
            {
                if (await _auth.SignInAsync(SelectedMaster.Employee.Id, Pin))
                {
                    CloseRequested?.Invoke(true);
                    return;
                }
                Error = "Неверный PIN. Попробуйте ещё раз.";
            }
            catch (ServiceException ex) { Error = ex.Message; }
            // Reached after a wrong PIN or a ServiceException. It is not reached after a
            // successful sign-in or a missing selection, because both of those return early.
            PinRejected?.Invoke();
        }

        /// <summary>
        /// Picking another master clears the previous error, which also switches HasError off.
        /// </summary>
        partial void OnSelectedMasterChanged(LoginMaster value) => Error = null;
    }
}
