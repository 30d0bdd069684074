/*
 * A WPF window lets the user pick a department, an employee, a start date and a mix of main,
 * additional and travel days, and then builds one approved Vacation from those choices. The window
 * is its own DataContext. Most setters end by calling UpdateInfo and UpdateCanCreate, so the
 * summary text, the error text, the command states and the OK button are recomputed after each
 * edit. Days already used are counted by scanning the existing vacations passed to the
 * constructor, reading either their Breakdown string or their older Type and Duration fields. Each
 * additional vacation kind is wrapped in an AdditionalVacationWrapper, which clamps its own day
 * count and calls back into the dialog whenever that count changes. After the window closes, the
 * caller reads the result through GetVacation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using VacationPlannerWPF.Models;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace VacationPlannerWPF.Dialogs
{
    /// <summary>
    /// Wraps one AdditionalVacation for binding. It holds the days already used this year and the
    /// days the user wants to take now, and it reports every accepted change to the owning dialog.
    /// </summary>
    public class AdditionalVacationWrapper : INotifyPropertyChanged
    {
        private readonly AdditionalVacation _model;
        /// <summary>
        /// The callback the dialog passes in, UpdateInfoAndValidation in the code shown, so an edit
        /// to a single wrapper refreshes the dialog's totals and its OK state.
        /// </summary>
        private readonly Action _onChanged;
        private int _daysToTake;
        /// <summary>
        /// The used count is fixed when the wrapper is built. The dialog builds fresh wrappers when
        /// the employee or the year changes, and does not update this value in place.
        /// </summary>
        private int _usedDays;

        public int Id => _model.Id;
        public string Name => _model.Name;
        public int MaxDays => _model.Days;
        public int UsedDays => _usedDays;
        /// <summary>
        /// Floored at zero so an over-used allowance never shows a negative number. For example,
        /// MaxDays 7 with 5 used gives 2; with 9 used it gives 0.
        /// </summary>
        public int AvailableDays => Math.Max(0, MaxDays - _usedDays);
        public string DaysLeftInfo => $"(доступно: {AvailableDays} дн.)";

        public int DaysToTake
        {
            get => _daysToTake;
            set
            {
                // The value is clamped to the range 0..AvailableDays before it is compared. A
                // value past the limit therefore settles on the limit, and if the current value
                // already equals that limit, nothing is raised.
                if (value < 0) value = 0;
                if (value > AvailableDays) value = AvailableDays;
                if (_daysToTake != value)
                {
                    _daysToTake = value;
                    OnPropertyChanged(nameof(DaysToTake));
                    // Notifying the dialog first lets its totals and errors reflect the new value.
                    // The two commands are then re-queried so the plus and minus buttons enable or
                    // disable at the limits.
                    _onChanged?.Invoke();
                    DecreaseCommand?.NotifyCanExecuteChanged();
                    IncreaseCommand?.NotifyCanExecuteChanged();
                }
            }
        }

        public RelayCommand IncreaseCommand { get; }
        public RelayCommand DecreaseCommand { get; }

        /// <summary>
        /// usedDays defaults to 0, so a wrapper built without it offers the whole MaxDays
        /// allowance.
        /// </summary>
        public AdditionalVacationWrapper(AdditionalVacation model, Action onChanged, int usedDays = 0)
        {
            _model = model;
            _onChanged = onChanged;
            _usedDays = usedDays;

            // Both commands go through the DaysToTake setter, so its clamping and notifications
            // apply to button presses as well. The CanExecute checks disable the buttons at 0 and
            // at AvailableDays.
            IncreaseCommand = new RelayCommand(() => DaysToTake++, () => DaysToTake < AvailableDays);
            DecreaseCommand = new RelayCommand(() => DaysToTake--, () => DaysToTake > 0);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }


    public partial class AddVacationDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// These are static, so they outlive a single window. The next AddVacationDialog opened in
        /// the same process tries to reselect the last department and employee through
        /// RestoreLastSelections.
        /// </summary>
        private static int? _lastSelectedDepartmentId = null;
        private static int? _lastSelectedEmployeeId = null;
        private int _selectedYear = DateTime.Now.Year;
        private List<Employee> _employees;
        private List<Holiday> _holidays;
        private List<Department> _departments;

        public int SelectedYear
        {
            get => _selectedYear;
            set
            {
                _selectedYear = value;
                OnPropertyChanged(nameof(SelectedYear));
                // Keeps the calendar on the same month while it jumps to the new year, always on
                // day 1.
                if (DisplayDate.Year != value)
                {
                    DisplayDate = new DateTime(value, DisplayDate.Month, 1);
                }
            }
        }

        public List<Employee> Employees
        {
            get => _employees;
            set
            {
                _employees = value;
                OnPropertyChanged(nameof(Employees));
                OnPropertyChanged(nameof(FilteredEmployees));
                // Restoring here and in the Departments setter means the last selection comes back
                // whichever list is set last. The restore only acts once both lists and a
                // department are present.
                RestoreLastSelections();
            }
        }

        public List<Holiday> Holidays
        {
            get => _holidays;
            set
            {
                _holidays = value;
                OnPropertyChanged(nameof(Holidays));
            }
        }

        public List<Department> Departments
        {
            get => _departments;
            set
            {
                _departments = value;
                OnPropertyChanged(nameof(Departments));
                RestoreLastSelections();
            }
        }

        // Выбранный департамент
        private Department _selectedDepartment;
        /// <summary>
        /// Changing the department, even to the same one, always clears the employee. The
        /// FilteredEmployees getter is re-raised so the employee list rebuilds for the new
        /// department.
        /// </summary>
        public Department SelectedDepartment
        {
            get => _selectedDepartment;
            set
            {
                _selectedDepartment = value;
                OnPropertyChanged(nameof(SelectedDepartment));
                OnPropertyChanged(nameof(FilteredEmployees));
                // A null department leaves the remembered id untouched, so clearing the choice
                // does not forget the last department.
                if (value != null)
                {
                    _lastSelectedDepartmentId = value.Id;
                }
                // SelectedEmployee's setter with null zeroes the main days, the wrappers and the
                // travel fields, so no values from the previous employee survive the switch.
                SelectedEmployee = null; // сброс сотрудника при смене департамента
                UpdateInfo();
                UpdateCanCreate();
            }
        }

        // Выбранный сотрудник
        private Employee _selectedEmployee;
        /// <summary>
        /// Choosing an employee resets the whole form for that person. The setter proposes main
        /// days, recomputes travel eligibility, rebuilds one wrapper per additional vacation with
        /// its used days for SelectedDate's year, and then refreshes the summary and the OK state.
        /// </summary>
        public Employee SelectedEmployee
        {
            get => _selectedEmployee;
            set
            {
                _selectedEmployee = value;
                OnPropertyChanged(nameof(SelectedEmployee));
                OnPropertyChanged(nameof(MainVacationDaysLeftInfo));
                if (value != null)
                {
                    // The proposed main days are 14 or the remaining allowance, whichever is
                    // smaller. With VacationDays 28 and 20 already used, AvailableMainDays is 8,
                    // so 8 is proposed.
                    _lastSelectedEmployeeId = value.Id;
                    // Сброс значений при смене сотрудника
                    MainVacationDaysToTake = Math.Min(14, AvailableMainDays);

                    // Travel days are offered only when some main days are taken and no vacation
                    // of this employee that year already includes travel days. Both travel fields
                    // are then cleared, so the checkbox starts off.
                    IsTravelDaysAllowed = MainVacationDaysToTake > 0 && !IsTravelDaysUsed(value.Id, SelectedDate.Year);
                    IncludesTravelDays = false;
                    TravelDaysCount = 0;

                    // Загружаем дополнительные отпуска сотрудника
                    AdditionalVacationWrappers.Clear();
                    // Each wrapper gets UpdateInfoAndValidation as its change callback and the
                    // days already used for that allowance in the year of SelectedDate.
                    foreach (var addVac in value.AdditionalVacations)
                    {
                        var usedDays = GetUsedAdditionalDays(value.Id, addVac.Id, SelectedDate.Year);
                        var wrapper = new AdditionalVacationWrapper(
                            addVac,
                            UpdateInfoAndValidation,
                            usedDays
                        );
                        AdditionalVacationWrappers.Add(wrapper);
                    }
                }
                else
                {
                    // Without an employee, every day count and the travel options are reset, so
                    // the totals fall to zero and CanCreate becomes false.
                    MainVacationDaysToTake = 0;
                    AdditionalVacationWrappers.Clear();
                    IsTravelDaysAllowed = false;
                    IncludesTravelDays = false;
                    TravelDaysCount = 0;
                }
                UpdateInfo();
                UpdateCanCreate();
            }
        }

        // Количество дней основного отпуска (не более доступного)
        private int _mainVacationDaysToTake;
        /// <summary>
        /// This setter always raises notifications, even when the value is the same, and it
        /// recomputes travel eligibility each time.
        /// </summary>
        public int MainVacationDaysToTake
        {
            get => _mainVacationDaysToTake;
            set
            {
                // Не даём взять дней больше, чем доступно
                if (value < 0)
                {
                    value = 0;
                }
                // The upper clamp applies only while an employee is selected. Without one,
                // AvailableMainDays would be 0, and the employee setter sets this value itself
                // anyway.
                if (SelectedEmployee != null && value > AvailableMainDays)
                {
                    value = AvailableMainDays;
                }

                _mainVacationDaysToTake = value;
                OnPropertyChanged(nameof(MainVacationDaysToTake));

                // If taking 0 main days, or an earlier trip this year, makes travel days
                // ineligible, the travel checkbox is switched off. The IncludesTravelDays setter
                // then zeroes TravelDaysCount.
                if (SelectedEmployee != null)
                {
                    IsTravelDaysAllowed = _mainVacationDaysToTake > 0 && !IsTravelDaysUsed(SelectedEmployee.Id, SelectedDate.Year);
                    if (!IsTravelDaysAllowed)
                    {
                        IncludesTravelDays = false;
                    }
                }
                UpdateInfo();
                UpdateCanCreate();
            }
        }

        // Информация о доступных основных днях
        public string MainVacationDaysLeftInfo
        {
            get
            {
                if (SelectedEmployee == null) return "";
                return $"(доступно: {AvailableMainDays} дн.)";
            }
        }

        // Дни на дорогу
        private bool _includesTravelDays;
        public bool IncludesTravelDays
        {
            get => _includesTravelDays;
            set
            {
                if (_includesTravelDays != value)
                {
                    _includesTravelDays = value;
                    OnPropertyChanged(nameof(IncludesTravelDays));
                    // Unchecking travel days always drops the count to 0, so a hidden count never
                    // reaches the totals or GetVacation.
                    if (!value)
                    {
                        TravelDaysCount = 0;
                    }
                    UpdateInfo();
                    UpdateCanCreate();
                }
            }
        }

        private int _travelDaysCount;
        public int TravelDaysCount
        {
            get => _travelDaysCount;
            set
            {
                // Only a floor of 0 is enforced here. The limit of 30 exists only in the
                // CanExecute of IncreaseTravelDaysCommand.
                if (value < 0) value = 0;
                if (_travelDaysCount != value)
                {
                    _travelDaysCount = value;
                    OnPropertyChanged(nameof(TravelDaysCount));
                    UpdateInfo();
                    UpdateCanCreate();
                }
            }
        }

        // Доступность дней на дорогу
        private bool _isTravelDaysAllowed;
        public bool IsTravelDaysAllowed
        {
            get => _isTravelDaysAllowed;
            set
            {
                if (_isTravelDaysAllowed != value)
                {
                    _isTravelDaysAllowed = value;
                    OnPropertyChanged(nameof(IsTravelDaysAllowed));
                    // Withdrawing eligibility switches the checkbox off, which in turn zeroes the
                    // travel day count.
                    if (!value) IncludesTravelDays = false;
                }
            }
        }

        // Дополнительные отпуска
        private ObservableCollection<AdditionalVacationWrapper> _additionalVacationWrappers = new ObservableCollection<AdditionalVacationWrapper>();
        public ObservableCollection<AdditionalVacationWrapper> AdditionalVacationWrappers
        {
            get => _additionalVacationWrappers;
            set
            {
                _additionalVacationWrappers = value;
                OnPropertyChanged(nameof(AdditionalVacationWrappers));
            }
        }

        // Список сотрудников, отфильтрованный по департаменту
        public ObservableCollection<Employee> FilteredEmployees
        {
            get
            {
                // Without a department the list is empty. A new collection is built on each read,
                // so raising FilteredEmployees makes the bound list rebuild from Employees.
                if (SelectedDepartment == null)
                    return new ObservableCollection<Employee>();

                return new ObservableCollection<Employee>(
                    Employees.Where(e => e.DepartmentId == SelectedDepartment.Id));
            }
        }

        // Общие информационные свойства
        private DateTime _selectedDate = DateTime.Today;
        /// <summary>
        /// Moving the start date into another year changes every used-day count, so the wrappers
        /// and travel eligibility are recomputed for the new year. A date change inside the same
        /// year only refreshes the text and the OK state.
        /// </summary>
        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                // The year is compared before the field is overwritten. Afterwards the old year is
                // no longer available.
                bool yearChanged = _selectedDate.Year != value.Year;
                _selectedDate = value;
                OnPropertyChanged(nameof(SelectedDate));
                
                // Если выбранный год изменился, обновляем дополнительные отпуска
                if (yearChanged && SelectedEmployee != null)
                {
                    // Replacing the wrappers discards any additional days the user had entered for
                    // the previous year.
                    AdditionalVacationWrappers.Clear();
                    foreach (var addVac in SelectedEmployee.AdditionalVacations)
                    {
                        var usedDays = GetUsedAdditionalDays(SelectedEmployee.Id, addVac.Id, value.Year);
                        var wrapper = new AdditionalVacationWrapper(
                            addVac,
                            UpdateInfoAndValidation,
                            usedDays
                        );
                        AdditionalVacationWrappers.Add(wrapper);
                    }
                    IsTravelDaysAllowed = MainVacationDaysToTake > 0 && !IsTravelDaysUsed(SelectedEmployee.Id, value.Year);
                    OnPropertyChanged(nameof(MainVacationDaysLeftInfo));
                }
                
                UpdateInfo();
                UpdateCanCreate();
            }
        }

        /// <summary>
        /// The month the calendar shows, kept apart from the selected start date. SelectedYear and
        /// the constructor move it to day 1 of a month.
        /// </summary>
        private DateTime _displayDate = DateTime.Today;
        public DateTime DisplayDate
        {
            get => _displayDate;
            set
            {
                _displayDate = value;
                OnPropertyChanged(nameof(DisplayDate));
            }
        }

        private string _dateInfo = "Дата начала: не выбрана";
        public string DateInfo
        {
            get => _dateInfo;
            set
            {
                _dateInfo = value;
                OnPropertyChanged(nameof(DateInfo));
            }
        }

        private string _availableDaysInfo = "";
        public string AvailableDaysInfo
        {
            get => _availableDaysInfo;
            set
            {
                _availableDaysInfo = value;
                OnPropertyChanged(nameof(AvailableDaysInfo));
            }
        }

        private string _errorInfo = "";
        public string ErrorInfo
        {
            get => _errorInfo;
            set
            {
                _errorInfo = value;
                OnPropertyChanged(nameof(ErrorInfo));
            }
        }

        // Список отпусков для проверки доступности дней
        private List<Vacation> _existingVacations = new List<Vacation>();

        // Расчет доступных дней основного отпуска
        public int AvailableMainDays
        {
            get
            {
                // Recomputed on every read by scanning the existing vacations. The result is
                // VacationDays minus approved main days in the year of SelectedDate, floored at 0.
                // For example, 28 allowed with 30 used gives 0.
                if (SelectedEmployee == null) return 0;
                // Рассчитываем использованные дни в текущем году
                int usedMainDays = GetUsedMainDays(SelectedEmployee.Id, SelectedDate.Year);
                return Math.Max(0, SelectedEmployee.VacationDays - usedMainDays);
            }
        }

        // Команды
        public IRelayCommand OKCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public IRelayCommand IncreaseMainDaysCommand { get; }
        public IRelayCommand DecreaseMainDaysCommand { get; }
        public IRelayCommand IncreaseTravelDaysCommand { get; }
        public IRelayCommand DecreaseTravelDaysCommand { get; }

        private bool _canCreate = false;
        /// <summary>
        /// OKCommand uses CanCreate as its CanExecute check. Each real change therefore tells the
        /// command to re-query, which enables or disables the OK button.
        /// </summary>
        public bool CanCreate
        {
            get => _canCreate;
            set
            {
                if (_canCreate != value)
                {
                    _canCreate = value;
                    OnPropertyChanged(nameof(CanCreate));
                    OKCommand?.NotifyCanExecuteChanged();
                }
            }
        }

        // Конструктор по умолчанию
        public AddVacationDialog()
        {
            // DataContext is set to this window so its XAML binds straight to these properties.
            // The commands are null until they are assigned below, and the ?. calls in CanCreate
            // and UpdateCanCreate skip them until then.
            InitializeComponent();
            DataContext = this;
            OKCommand = new RelayCommand(OK, () => CanCreate);
            CancelCommand = new RelayCommand(Cancel);

            // Команды для основного отпуска
            IncreaseMainDaysCommand = new RelayCommand(() => MainVacationDaysToTake++, 
                () => SelectedEmployee != null && MainVacationDaysToTake < AvailableMainDays);
            // The increase command for main days also needs an employee, because AvailableMainDays
            // is 0 without one. The setter's clamp stays as a second limit.
            DecreaseMainDaysCommand = new RelayCommand(() => MainVacationDaysToTake--, 
                () => MainVacationDaysToTake > 0);

            // Команды для дней на дорогу
            IncreaseTravelDaysCommand = new RelayCommand(() => TravelDaysCount++, 
                () => TravelDaysCount < 30); // Максимум 30 дней на дорогу
            DecreaseTravelDaysCommand = new RelayCommand(() => TravelDaysCount--, 
                () => TravelDaysCount > 0);
        }

        // Constructor with employees list, holidays list, and desired year, and existing vacations
        public AddVacationDialog(List<Employee> employees, List<Holiday> holidays, List<Department> departments, int? selectedYear, List<Vacation> existingVacations = null) : this()
        {
            // The existing vacations must be stored before Employees and Departments are set.
            // Those setters can restore an employee, and that calls the used-day methods, which
            // read this list.
            _existingVacations = existingVacations ?? new List<Vacation>();
            // Employees is set first, while Departments is still null, so no selection is restored
            // yet. Holidays is also in place before Departments triggers the restore, so the
            // end-date calculation in UpdateInfo has a holiday list to read.
            Employees = employees ?? throw new ArgumentNullException(nameof(employees));
            Holidays = holidays ?? throw new ArgumentNullException(nameof(holidays));
            Departments = departments ?? throw new ArgumentNullException(nameof(departments));
            // A missing year defaults to the year after the current one.
            int year = selectedYear ?? DateTime.Now.Year + 1; // Default year if not specified
            SelectedYear = year;

            // Set default date to today in selected year
            int day = Math.Min(DateTime.Now.Day, DateTime.DaysInMonth(year, DateTime.Now.Month));
            // The day is clamped to the length of the month in the target year. For example, 29
            // February viewed in a non-leap target year becomes the 28th.
            SelectedDate = new DateTime(year, DateTime.Now.Month, day);
            DisplayDate = new DateTime(year, DateTime.Now.Month, 1);

            // This call is repeated after the date is set. It changes nothing when the remembered
            // selections are already in place, because it only assigns values that differ.
            RestoreLastSelections();
            UpdateInfo();
            UpdateCanCreate();
        }

        /// <summary>
        /// Рассчитать, сколько дней основного отпуска уже использовано в указанном году.
        /// </summary>
        private int GetUsedMainDays(int employeeId, int year)
        {
            // Only approved vacations whose start date falls in the given year count. Each one is
            // read either in the older form, with an empty Breakdown, or through its M: entries.
            int usedDays = 0;
            foreach (var v in _existingVacations.Where(v =>
                v.EmployeeId == employeeId && v.StartDate.Year == year && v.Status == "approved"))
            {
                if (string.IsNullOrEmpty(v.Breakdown))
                {
                    // Старый формат: если тип отпуска основной, то учитываем
                    if (v.Type == VacationType.Main)
                    {
                        // In the older form, a main vacation with travel days counts exactly 14
                        // main days; one without travel days counts its whole Duration. For
                        // example, Duration 20 with travel counts 20 − (20 − 14) = 14.
                        usedDays += v.Duration - (v.IncludesTravelDays ? v.Duration - 14 : 0);
                    }
                }
                else
                {
                    // Новый формат: парсим breakdown
                    var parts = v.Breakdown.Split(',');
                    foreach (var part in parts)
                    {
                        var tokens = part.Split(':');
                        // Split always returns at least one element, so tokens[0] exists. Only
                        // two-token entries such as M:10 with a numeric count are added. T: and A:
                        // entries, and malformed ones, are skipped.
                        if (tokens[0] == "M" && tokens.Length == 2 && int.TryParse(tokens[1], out int mainDays))
                        {
                            usedDays += mainDays;
                        }
                    }
                }
            }
            return usedDays;
        }

        /// <summary>
        /// Взяты ли дни на дорогу в указанном году (редактируемый отпуск в список не входит).
        /// </summary>
        private bool IsTravelDaysUsed(int employeeId, int year)
        {
            // Unlike the used-day counts, this check ignores Status, so any vacation in the list
            // that has the travel flag in that year blocks travel days.
            return _existingVacations.Any(v => v.EmployeeId == employeeId && v.IncludesTravelDays && v.StartDate.Year == year);
        }

        /// <summary>
        /// Рассчитать, сколько дней использовано из определённого доп. отпуска.
        /// </summary>
        private int GetUsedAdditionalDays(int employeeId, int additionalVacationId, int year)
        {
            int usedDays = 0;
            // The same approved-and-same-year filter as in GetUsedMainDays. The list is
            // materialised once so the console trace can print its count before the loop.
            var empApprovedVacations = _existingVacations.Where(v =>
                v.EmployeeId == employeeId && v.StartDate.Year == year && v.Status == "approved").ToList();
            
            // The Console.WriteLine calls only trace how the count is reached. They do not affect
            // the result.
            System.Console.WriteLine($"GetUsedAdditionalDays: employeeId={employeeId}, addVacId={additionalVacationId}, year={year}");
            System.Console.WriteLine($"Найдено отпусков: {empApprovedVacations.Count}");
            foreach (var v in empApprovedVacations)
            {
                System.Console.WriteLine($"  Отпуск ID={v.Id}, Type={v.Type}, Duration={v.Duration}, Breakdown='{v.Breakdown}'");
                if (string.IsNullOrEmpty(v.Breakdown))
                {
                    // Старый формат: если тип отпуска Additional и совпадает ID
                    if (v.Type == VacationType.Additional && v.AdditionalVacationId == additionalVacationId)
                    {
                        // In the older form, the whole Duration counts toward the matching
                        // allowance, since such a record holds only that one additional vacation.
                        usedDays += v.Duration;
                        System.Console.WriteLine($"    Добавлено из фолбэка: {v.Duration} дн.");
                    }
                }
                else
                {
                    // Новый формат: парсим breakdown
                    var parts = v.Breakdown.Split(',');
                    foreach (var part in parts)
                    {
                        var tokens = part.Split(':');
                        System.Console.WriteLine($"    Парсим часть: {part}, tokens: {string.Join(", ", tokens)}");
                        // Формат: A:<addId>:<days>
                        if (tokens[0] == "A" && tokens.Length >= 3 &&
                            int.TryParse(tokens[1], out int addId) && int.TryParse(tokens[2], out int addDays))
                        {
                            System.Console.WriteLine($"      id={addId}, days={addDays}");
                            // An entry has the form A:<id>:<days>. Only entries with a matching id
                            // are summed, so a vacation can list several allowances and each
                            // counts only toward its own. For example, A:3:4,A:5:2 adds 4 for id
                            // 3.
                            if (addId == additionalVacationId)
                            {
                                usedDays += addDays;
                                System.Console.WriteLine($"      СУММИРУЕМ: +{addDays} = {usedDays}");
                            }
                        }
                    }
                }
            }
            System.Console.WriteLine($"GetUsedAdditionalDays ИТОГ: {usedDays}");
            return usedDays;
        }

        /// <summary>
        /// A department is restored first, because restoring the employee requires that employee to
        /// belong to the selected department.
        /// </summary>
        private void RestoreLastSelections()
        {
            // Восстанавливаем департамент
            if (Departments != null && Departments.Any() && _lastSelectedDepartmentId.HasValue)
            {
                var dep = Departments.FirstOrDefault(d => d.Id == _lastSelectedDepartmentId.Value);
                // Reassigning the same department is skipped, because the SelectedDepartment
                // setter would clear the employee.
                if (dep != null && dep != SelectedDepartment)
                {
                    SelectedDepartment = dep;
                }
            }

            // После установки департамента пробуем восстановить сотрудника
            if (Employees != null && Employees.Any() && _lastSelectedEmployeeId.HasValue && SelectedDepartment != null)
            {
                // The remembered employee is reselected only if they belong to the current
                // department. Otherwise the employee stays unselected.
                var emp = Employees.FirstOrDefault(e => e.Id == _lastSelectedEmployeeId.Value &&
                                                        e.DepartmentId == SelectedDepartment.Id);
                if (emp != null && emp != SelectedEmployee)
                {
                    SelectedEmployee = emp;
                }
            }
        }

        /// <summary>
        /// The change callback given to every AdditionalVacationWrapper.
        /// </summary>
        private void UpdateInfoAndValidation()
        {
            UpdateInfo();
            UpdateCanCreate();
        }

        private int GetTotalDaysToTake()
        {
            int additionalDays = AdditionalVacationWrappers.Sum(w => w.DaysToTake);
            // Travel days count toward the total only while the checkbox is on. For example, 10
            // main, 4 additional and 2 travel days give 16.
            return MainVacationDaysToTake + additionalDays + (IncludesTravelDays ? TravelDaysCount : 0);
        }

        private void UpdateInfo()
        {
            // With no employee, the summary and error texts are cleared and a prompt is shown
            // instead.
            if (SelectedEmployee == null)
            {
                DateInfo = "Выберите сотрудника";
                AvailableDaysInfo = "";
                ErrorInfo = "";
                return;
            }

            int totalDays = GetTotalDaysToTake();
            // The end date comes from the full total, including additional and travel days, with
            // holidays skipped by CalculateEndDate.
            DateTime endDate = CalculateEndDate(SelectedDate, totalDays);

            string travelPart = IncludesTravelDays && TravelDaysCount > 0 ?
                $" (+{TravelDaysCount} дн. дорога)" : "";
            
            DateInfo = $"Период отпуска: {SelectedDate:dd.MM.yyyy} - {endDate:dd.MM.yyyy}{travelPart} (год: {SelectedDate.Year})";
            
            string additionalPart = AdditionalVacationWrappers.Sum(w => w.DaysToTake) > 0 ?
                $", Дополнительные: {AdditionalVacationWrappers.Sum(w => w.DaysToTake)} дн." : "";

            AvailableDaysInfo = $"Всего дней: {totalDays} дн. (Основной: {MainVacationDaysToTake} дн.{additionalPart})";

            // Проверяем ошибки
            if (IncludesTravelDays && MainVacationDaysToTake == 0)
            {
                // The checks run in order and only the first failure is shown. They match the
                // order of the checks in UpdateCanCreate.
                ErrorInfo = "Дни на дорогу можно добавить только к основному отпуску";
            }
            else if (IncludesTravelDays && TravelDaysCount <= 0)
            {
                ErrorInfo = "Укажите количество дней на дорогу";
            }
            else if (totalDays <= 0)
            {
                ErrorInfo = "Выберите хотя бы 1 день отпуска";
            }
            else if (MainVacationDaysToTake > AvailableMainDays)
            {
                ErrorInfo = $"Недостаточно дней основного отпуска. Доступно: {AvailableMainDays} дн.";
            }
            else if (AdditionalVacationWrappers.Any(w => w.DaysToTake > w.AvailableDays))
            {
                var exceeded = AdditionalVacationWrappers.First(w => w.DaysToTake > w.AvailableDays);
                ErrorInfo = $"Недостаточно дней по доп. отпуску '{exceeded.Name}'. Доступно: {exceeded.AvailableDays} дн.";
            }
            else
            {
                ErrorInfo = "";
            }
        }

        private void UpdateCanCreate()
        {
            // The four dialog-level commands are re-queried on every call, because their
            // CanExecute checks depend on values that change here. Each wrapper refreshes its own
            // commands.
            IncreaseMainDaysCommand?.NotifyCanExecuteChanged();
            DecreaseMainDaysCommand?.NotifyCanExecuteChanged();
            IncreaseTravelDaysCommand?.NotifyCanExecuteChanged();
            DecreaseTravelDaysCommand?.NotifyCanExecuteChanged();

            // These guards mirror the error checks in UpdateInfo. The OK button is disabled
            // whenever an error message would be shown.
            if (SelectedEmployee == null)
            {
                CanCreate = false;
                return;
            }

            // Проверяем условия
            if (IncludesTravelDays && MainVacationDaysToTake == 0)
            {
                CanCreate = false;
                return;
            }

            if (IncludesTravelDays && TravelDaysCount <= 0)
            {
                CanCreate = false;
                return;
            }

            int totalDays = GetTotalDaysToTake();

            // Проверяем не превышает ли основной отпуск доступного
            if (MainVacationDaysToTake > AvailableMainDays)
            {
                CanCreate = false;
                return;
            }

            // Проверяем допы
            foreach (var wrapper in AdditionalVacationWrappers)
            {
                // если через дополнительный отпуск снято больше дней, чем доступно
                if (wrapper.DaysToTake > wrapper.AvailableDays)
                {
                    CanCreate = false;
                    return;
                }
            }

            // Reached only when all limits hold. Creation still needs at least one day of any
            // kind.
            CanCreate = totalDays > 0;
        }

        /// <summary>
        /// Returns the date on which the count of non-holiday days reaches days. The start date
        /// counts as day 1 unless it is a holiday, and weekends are counted like any other day. For
        /// example, a 3-day vacation from the 1st, with the 2nd a holiday, ends on the 4th.
        /// </summary>
        private DateTime CalculateEndDate(DateTime startDate, int days)
        {
            if (days <= 0)
                return startDate;

            DateTime currentDate = startDate;
            int countedDays = 0;

            while (countedDays < days)
            {
                // Dates are compared by their Date part, so times stored on holidays or on the
                // start date do not matter.
                bool isHoliday = Holidays.Any(h => h.Date.Date == currentDate.Date);

                if (!isHoliday)
                {
                    countedDays++;
                }

                // Breaking before AddDays keeps currentDate on the last counted day. Otherwise the
                // end date would be one day late.
                if (countedDays >= days)
                    break;

                currentDate = currentDate.AddDays(1);
            }

            return currentDate;
        }

        private void OK()
        {
            // OKCommand already checks CanCreate before it runs. This check guards direct calls.
            if (!CanCreate)
                return;

            // Setting DialogResult gives the caller its true or false answer. Cancel sets false in
            // the same way.
            DialogResult = true;
            Close();
        }

        private void Cancel()
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns null with no employee. Otherwise it builds the record from the current form
        /// state, so it should be read after OK.
        /// </summary>
        public Vacation GetVacation()
        {
            if (SelectedEmployee == null)
                return null;

            int mainDays = MainVacationDaysToTake;
            // Travel days enter the record only if the checkbox is on. Only additional allowances
            // with a nonzero count are kept.
            int travelDays = IncludesTravelDays ? TravelDaysCount : 0;
            
            // Получаем все выбранные дополнительные отпуска с ненулевыми днями
            var additionalVacs = AdditionalVacationWrappers.Where(w => w.DaysToTake > 0).ToList();
            int additionalDays = additionalVacs.Sum(w => w.DaysToTake);

            int totalDays = mainDays + travelDays + additionalDays;
            
            // The end date is computed the same way as in UpdateInfo, so the saved period matches
            // the one shown in the dialog.
            DateTime endDate = CalculateEndDate(SelectedDate, totalDays); 

            // Формируем строковый breakdown: "M:кол-во, T:кол-во, A:<id>:кол-во,..."
            var breakdownParts = new List<string>();
            if (mainDays > 0)
                breakdownParts.Add($"M:{mainDays}");
            if (travelDays > 0)
                breakdownParts.Add($"T:{travelDays}");
            foreach (var addVac in additionalVacs)
            {
                breakdownParts.Add($"A:{addVac.Id}:{addVac.DaysToTake}");
            }
            // The parts are joined with commas and no spaces, the layout that GetUsedMainDays and
            // GetUsedAdditionalDays split on. For example, 10 main, 2 travel and 4 days of
            // allowance 3 give M:10,T:2,A:3:4.
            string breakdownString = string.Join(",", breakdownParts);

            // Формируем reason (для совместимости со старым форматом отображения)
            string reason = "";
            // Reason lists main days first, then additional, then travel days, adding a separator
            // only once something precedes it.
            if (mainDays > 0)
            {
                reason += $"Основной: {mainDays} дн.";
            }
            if (additionalVacs.Any())
            {
                if (mainDays > 0)
                    reason += ", ";
                reason += "Доп: " + string.Join(", ", additionalVacs.Select(w => $"{w.Name} ({w.DaysToTake} дн.)"));
            }
            if (travelDays > 0)
            {
                if (!string.IsNullOrEmpty(reason))
                    reason += ", ";
                reason += $"Дорога: {travelDays} дн.";
            }

            // Status is always approved, so passing this record back among the existing vacations
            // makes its days count as used. Type is Main whenever any main days are taken.
            // AdditionalVacationId holds only the first allowance, or null if none is taken.
            return new Vacation
            {
                EmployeeId = SelectedEmployee.Id,
                EmployeeName = SelectedEmployee.Name,
                Position = SelectedEmployee.Position,
                Department = SelectedEmployee.Department,
                StartDate = SelectedDate,
                EndDate = endDate,
                Duration = totalDays,
                Status = "approved",
                Type = mainDays > 0 ? VacationType.Main : VacationType.Additional, // Тип для совместимости
                Reason = reason,
                IncludesTravelDays = travelDays > 0,
                AdditionalVacationId = additionalVacs.FirstOrDefault()?.Id, // Первый доп. отпуск для совместимости
                Breakdown = breakdownString
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
