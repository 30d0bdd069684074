/*
 * Backs a yearly vacation board. It loads employees and vacations from DatabaseService, filters
 * them by the selected departments, positions and shifts, and turns them into VacationVisual rows
 * that the view lays out by day width and row height. Filter lists cascade one way: departments
 * narrow positions, and positions narrow shifts. Every filter change ends in LoadVacationData and
 * a RedrawNeeded event. Date edits go through ValidateVacationChanges and one of the Update
 * methods, which rewrite duration and breakdown, save through DatabaseService and reload the
 * board. Holiday-aware helpers convert between calendar spans and payable days, while monthly
 * statistics and allowed percentages feed a stats row under the grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VacationPlannerWPF.Models;
using VacationPlannerWPF.Services;

namespace VacationPlannerWPF.ViewModels
{
    public partial class VacationBoardViewModel : ObservableObject
    {
        /// <summary>
        /// Created by each constructor and used for every database read and write except the one in
        /// LoadVacationPercentages.
        /// </summary>
        private readonly DatabaseService _databaseService;

        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property that raises
        /// PropertyChanged and calls partial On...Changed hooks, such as OnYearChanged below. This
        /// collection is replaced wholesale by LoadVacationData rather than edited item by item.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<VacationVisual> _vacationVisuals = new();

        [ObservableProperty]
        private ObservableCollection<string> _departments = new();

        [ObservableProperty]
        private ObservableCollection<string> _positions = new();

        [ObservableProperty]
        private ObservableCollection<string> _shifts = new();

        [ObservableProperty]
        private string _selectedDepartment;

        [ObservableProperty]
        private string _selectedPosition;

        [ObservableProperty]
        private string _selectedShift;

        /// <summary>
        /// Changing Year runs OnYearChanged, which reloads the board and raises RedrawNeeded.
        /// DaysInYear, GetDaysInMonths and GetMonthlyStats all read it.
        /// </summary>
        [ObservableProperty]
        private int _year;

        /// <summary>
        /// Width of one day column; TotalWidth multiplies it by DaysInYear.
        /// </summary>
        [ObservableProperty]
        private double _dayWidth = 3.0;

        /// <summary>
        /// Height of one employee row; TotalHeight multiplies it by the number of distinct
        /// employees on the board.
        /// </summary>
        [ObservableProperty]
        private double _rowHeight = 25.0;

        [ObservableProperty]
        private double _headerHeight = 35.0;

        [ObservableProperty]
        private double _statsRowHeight = 40.0;

        /// <summary>
        /// Fixed columns to the left of the day grid, both added into TotalWidth.
        /// </summary>
        [ObservableProperty]
        private double _nameColumnWidth = 200;

        [ObservableProperty]
        private double _positionColumnWidth = 150;

        /// <summary>
        /// Filled once at construction with five consecutive years around the current one.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _availableYears = new();

        [ObservableProperty]
        private string _currentToolTip;

        /// <summary>
        /// Visibility flags and texts for the drag, resize and general popups, each pair set by the
        /// Show and Hide methods further down.
        /// </summary>
        [ObservableProperty]
        private bool _isDragPopupVisible = false;

        [ObservableProperty]
        private bool _isResizePopupVisible = false;

        [ObservableProperty]
        private string _dragPopupText;

        [ObservableProperty]
        private string _resizePopupText;

        [ObservableProperty]
        private bool _isPopupVisible = false;

        [ObservableProperty]
        private string _popupText;

        /// <summary>
        /// Null when built through the parameterless constructor; otherwise the source of
        /// VacationPercentagesChanged, which is detached in Dispose.
        /// </summary>
        private readonly MainViewModel _mainViewModel;

        /// <summary>
        /// Monthly limits loaded by LoadVacationPercentages and looked up by month name in
        /// GetAllowedPercentageForMonth.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<VacationPercentage> _vacationPercentages = new();

        /// <summary>
        /// Option lists for the three filters; PositionsForFilter and ShiftsForFilter are narrowed
        /// by the current department and position selections.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _departmentsForFilter = new();

        [ObservableProperty]
        private ObservableCollection<string> _positionsForFilter = new();

        [ObservableProperty]
        private ObservableCollection<string> _shiftsForFilter = new();

        /// <summary>
        /// Changing any of these three values triggers its On...Changed hook, which re-cascades the
        /// filters and reloads the board; the hooks do not read the value itself.
        /// </summary>
        [ObservableProperty]
        private string _selectedDepartmentFilter = "Все отделы";

        [ObservableProperty]
        private string _selectedPositionFilter = "Все должности";

        [ObservableProperty]
        private string _selectedShiftFilter = "Все смены";

        /// <summary>
        /// Multi-selection sets matched against Employee.Department, Position and Shift in
        /// LoadVacationData; if any of the three is empty, no employee is shown. They are written
        /// by hand with SetProperty so that the whole collection can be replaced, as
        /// InitializeFilters does.
        /// </summary>
        private ObservableCollection<string> _selectedDepartments = new();
        public ObservableCollection<string> SelectedDepartments
        {
            get => _selectedDepartments;
            set => SetProperty(ref _selectedDepartments, value);
        }

        private ObservableCollection<string> _selectedPositions = new();
        public ObservableCollection<string> SelectedPositions
        {
            get => _selectedPositions;
            set => SetProperty(ref _selectedPositions, value);
        }

        private ObservableCollection<string> _selectedShifts = new();
        public ObservableCollection<string> SelectedShifts
        {
            get => _selectedShifts;
            set => SetProperty(ref _selectedShifts, value);
        }

        /// <summary>
        /// Every employee from the last LoadVacationData, unfiltered. GetEmployeeById searches only
        /// this list, so it finds nothing until the first load.
        /// </summary>
        private ObservableCollection<Employee> _allEmployees = new();

        /// <summary>
        /// Subscribes to percentage changes before loading. Assigning Year moves it away from the
        /// default 0, so the generated OnYearChanged hook already loads the board and raises
        /// RedrawNeeded at that point, before percentages are loaded. The last two calls then load
        /// percentages and the board again.
        /// </summary>
        public VacationBoardViewModel(MainViewModel mainViewModel)
        {
            _databaseService = new DatabaseService();
            _mainViewModel = mainViewModel;
            if (_mainViewModel != null)
            {
                _mainViewModel.VacationPercentagesChanged += OnVacationPercentagesChanged;
            }
            InitializeAvailableYears();
            InitializeFilters();
            Year = DateTime.Now.Year + 1;
            LoadVacationPercentages();
            LoadVacationData();
        }

        /// <summary>
        /// Same start-up sequence without a MainViewModel, so no percentage-change notifications
        /// arrive and Dispose has nothing to detach.
        /// </summary>
        public VacationBoardViewModel()
        {
            _databaseService = new DatabaseService();
            _mainViewModel = null;
            InitializeAvailableYears();
            InitializeFilters();
            Year = DateTime.Now.Year + 1;
            LoadVacationPercentages();
            LoadVacationData();
        }

        /// <summary>
        /// Rebuilds the three filter lists from the database while keeping any selection that still
        /// exists. The order matters: departments first, then positions collected from the selected
        /// departments, then shifts collected from the selected positions. At each level, a
        /// selection that comes out empty falls back to selecting every option, so removed
        /// departments do not leave the board blank. Errors are only logged.
        /// </summary>
        public void RefreshFilters()
        {
            try
            {
                Console.WriteLine("=== RefreshFilters ===");
                
                // Snapshots are taken before anything is cleared, because UpdateFilteredPositions
                // and UpdateFilteredShifts also clear and refill the selections.
                var savedDepartments = SelectedDepartments.ToList();
                var savedPositions = SelectedPositions.ToList();
                var savedShifts = SelectedShifts.ToList();
                
                DepartmentsForFilter.Clear();
                foreach (var dept in _databaseService.GetDepartments())
                {
                    if (!DepartmentsForFilter.Contains(dept.Name))
                    {
                        DepartmentsForFilter.Add(dept.Name);
                    }
                }
                
                SelectedDepartments.Clear();
                foreach (var dept in savedDepartments)
                {
                    if (DepartmentsForFilter.Contains(dept))
                    {
                        SelectedDepartments.Add(dept);
                    }
                }
                
                // Example: if departments A and B were selected and only C is left in the
                // database, nothing survives the restore, so C becomes selected.
                if (!SelectedDepartments.Any() && DepartmentsForFilter.Any())
                {
                    foreach (var dept in DepartmentsForFilter)
                    {
                        SelectedDepartments.Add(dept);
                    }
                }

                // Must run after the department selection is final, since positions are collected
                // only from selected departments.
                UpdateFilteredPositions();
                
                SelectedPositions.Clear();
                foreach (var pos in savedPositions)
                {
                    if (PositionsForFilter.Contains(pos))
                    {
                        SelectedPositions.Add(pos);
                    }
                }
                
                if (!SelectedPositions.Any() && PositionsForFilter.Any())
                {
                    foreach (var pos in PositionsForFilter)
                    {
                        SelectedPositions.Add(pos);
                    }
                }

                // Uses SelectedPositions as just restored above; with no position selected it
                // leaves ShiftsForFilter empty.
                UpdateFilteredShifts();
                
                SelectedShifts.Clear();
                foreach (var shift in savedShifts)
                {
                    if (ShiftsForFilter.Contains(shift))
                    {
                        SelectedShifts.Add(shift);
                    }
                }
                
                if (!SelectedShifts.Any() && ShiftsForFilter.Any())
                {
                    foreach (var shift in ShiftsForFilter)
                    {
                        SelectedShifts.Add(shift);
                    }
                }
                
                Console.WriteLine($"RefreshFilters: Отделов={SelectedDepartments.Count}, Должностей={SelectedPositions.Count}, Смен={SelectedShifts.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("RefreshFilters error: " + ex.Message);
            }
        }

        /// <summary>
        /// Full reload in dependency order: percentages, then filters, then the board built from
        /// those filters, then a redraw request to the view.
        /// </summary>
        public void RefreshData()
        {
            try
            {
                Console.WriteLine("=== RefreshData (полное обновление) ===");
                
                LoadVacationPercentages();
                RefreshFilters();
                LoadVacationData();
                NotifyRedrawNeeded();
            }
            catch (Exception ex)
            {
                Console.WriteLine("RefreshData error: " + ex.Message);
            }
        }

        /// <summary>
        /// Handler for MainViewModel.VacationPercentagesChanged. It reloads limits and board data,
        /// then asks the view to redraw.
        /// </summary>
        private void OnVacationPercentagesChanged(object? sender, EventArgs e)
        {
            Console.WriteLine("Получено уведомление об изменении процентов отпусков");
            LoadVacationPercentages();
            LoadVacationData();
            NotifyRedrawNeeded();
        }

        /// <summary>
        /// Detaches from the MainViewModel event, which otherwise keeps a reference to this
        /// instance through the handler.
        /// </summary>
        public void Dispose()
        {
            if (_mainViewModel != null)
            {
                _mainViewModel.VacationPercentagesChanged -= OnVacationPercentagesChanged;
            }
        }

        /// <summary>
        /// Moves or resizes a stored vacation. A composite vacation may only move: if the whole-day
        /// difference between end and start changes, the call logs and returns without saving. A
        /// simple vacation takes calendarDays as its new Duration and gets a one-part breakdown
        /// rebuilt from it. On a successful save the board is reloaded; a missing vacation, a
        /// failed save or an exception only ends the call.
        /// </summary>
        public void UpdateVacationDatesWithDuration(int vacationId, DateTime newStartDate, DateTime newEndDate, int calendarDays, int? daysDifference = null)
        {
            try
            {
                var vacation = _databaseService.GetVacationById(vacationId);
                if (vacation == null)
                {
                    return;
                }
                
                if (IsCompositeVacation(vacation))
                {
                    // Compares (End - Start).Days on both sides. So 1–14 June moved to 5–18 June
                    // passes (13 = 13), while 1–15 June would be rejected.
                    var originalDuration = (vacation.EndDate - vacation.StartDate).Days;
                    var newDuration = (newEndDate - newStartDate).Days;
                    
                    if (originalDuration != newDuration)
                    {
                        Console.WriteLine("Попытка изменения размера составного отпуска отклонена.");
                        return;
                    }
                }
                
                vacation.StartDate = newStartDate;
                vacation.EndDate = newEndDate;

                // The breakdown is still unchanged here, so this repeats the composite decision
                // made above.
                if (!IsCompositeVacation(vacation))
                {
                    vacation.Duration = calendarDays;
                    
                    if (vacation.Type == VacationPlannerWPF.Models.VacationType.Main)
                    {
                        // Written as "M:<days>", the format GetVacationToolTip and
                        // IsCompositeVacation parse.
                        vacation.Breakdown = $"M:{calendarDays}";
                    }
                    else if (vacation.AdditionalVacationId.HasValue)
                    {
                        // Written as "A:<id>:<days>". IsCompositeVacation treats any single A:
                        // part as composite, so later edits of this record keep its stored
                        // duration.
                        vacation.Breakdown = $"A:{vacation.AdditionalVacationId.Value}:{calendarDays}";
                    }
                }

                if (_databaseService.UpdateVacation(vacation))
                {
                    // Использованные дни за старый и новый год пересчитывает сам DatabaseService.UpdateVacation
                    LoadVacationData();
                    Console.WriteLine($"Отпуск обновлен: {newStartDate:dd.MM} - {newEndDate:dd.MM}, {vacation.Duration} дней");
                }
                else
                {
                    Console.WriteLine("Ошибка при обновлении отпуска в базе данных");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("UpdateVacationDatesWithDuration error: " + ex.Message);
            }
        }

        /// <summary>
        /// For callers that change DayWidth, RowHeight or other sizes; the computed TotalWidth and
        /// TotalHeight raise no notifications of their own.
        /// </summary>
        public void NotifySizePropertiesChanged()
        {
            OnPropertyChanged(nameof(TotalWidth));
            OnPropertyChanged(nameof(TotalHeight));
        }

        /// <summary>
        /// Returns the last day of a vacation of calendarDays days starting on startDate, pushed
        /// later by holidays. The loop leaves current at startDate plus calendarDays - 1. Holidays
        /// from the start year and the next year are then walked in date order, and each one not
        /// after the current end moves the end one day, so a holiday landing in an added day also
        /// counts. Example: 10 March for 5 days gives 14 March; a holiday on 12 March makes it 15
        /// March, and a further one on 15 March makes it 16 March. Zero or negative days return
        /// startDate.
        /// </summary>
        public DateTime CalculateVacationEndDate(DateTime startDate, int calendarDays)
        {
            if (calendarDays <= 0) return startDate;
            
            var current = startDate;
            var daysKept = 0;
            var holidays = GetHolidaysForYear(startDate.Year);
            holidays.AddRange(GetHolidaysForYear(startDate.Year + 1)); // отпуск может перейти в следующий год
            
            while (daysKept < calendarDays)
            {
                daysKept++;
                if (daysKept >= calendarDays)
                    break;
                current = current.AddDays(1);
            }
            
            // Праздники по порядку: каждый, попавший в отпуск или в его продление, сдвигает конец на день
            foreach (var holiday in holidays.Where(h => h >= startDate).OrderBy(h => h))
                if (holiday <= current) current = current.AddDays(1);
            
            return current;
        }

        /// <summary>
        /// Splits the inclusive span startDate..endDate into payable days and holidays. holidayDays
        /// counts stored holidays inside the span, totalCalendarDays is the inclusive day count,
        /// and payableDays is the smallest k whose holiday-extended end reaches endDate. Example:
        /// 10–16 March with a holiday on 12 March gives total 7 and holidays 1. For k = 6 the end
        /// is 15 March, the holiday pushes it to 16 March, so payable is 6. If endDate is before
        /// startDate the loop does not run and payable is 0.
        /// </summary>
        public (int payableDays, int holidayDays, int totalCalendarDays) GetHolidayInfoInVacation(DateTime startDate, DateTime endDate)
        {
            var holidays = GetHolidaysForYear(startDate.Year);
            // The second year is loaded only when the span crosses New Year.
            if (endDate.Year != startDate.Year) holidays.AddRange(GetHolidaysForYear(endDate.Year));
            var holidayDays = holidays.Count(h => h >= startDate && h <= endDate);
            var totalDays = (endDate - startDate).Days + 1;
            var payableDays = 0;
            var holidaysFromStart = holidays.Where(h => h >= startDate).OrderBy(h => h).ToList();
            
            for (int k = 1; k <= totalDays; k++)
            {
                var calculatedEnd = startDate.AddDays(k - 1);
                foreach (var holiday in holidaysFromStart)
                    if (holiday <= calculatedEnd) calculatedEnd = calculatedEnd.AddDays(1);
                
                if (calculatedEnd >= endDate)
                {
                    payableDays = k;
                    break;
                }
            }
            
            Console.WriteLine($"Отпуск {startDate:dd.MM} - {endDate:dd.MM}: {payableDays} календ.дней + {holidayDays} праздн.дней = {totalDays} всего");
            return (payableDays, holidayDays, totalDays);
        }

        /// <summary>
        /// Checks a proposed date range for an employee's vacation and returns the first failure
        /// message, or success. The order is: start not after end, no overlap with the employee's
        /// other vacations, employee present in _allEmployees, composite vacations keep their
        /// length, a nonzero allowance, then the day limit. A vacationId of 0 or less, or one with
        /// no stored vacation, is treated as new: nothing is subtracted and payable days come from
        /// holidays. Any exception is reported as a failed check.
        /// </summary>
        public (bool IsValid, string Message) ValidateVacationChanges(int employeeId, int vacationId, DateTime newStartDate, DateTime newEndDate, int year)
        {
            try
            {
                if (newStartDate > newEndDate)
                {
                    return (false, "Дата начала не может быть позже даты окончания");
                }

                if (HasOverlappingVacations(employeeId, newStartDate, newEndDate, vacationId))
                {
                    return (false, "Отпуск пересекается с другим отпуском этого сотрудника");
                }

                var employee = GetEmployeeById(employeeId);
                if (employee == null)
                {
                    return (false, "Сотрудник не найден");
                }

                var currentVacation = vacationId > 0 ? _databaseService.GetVacationById(vacationId) : null;
                
                if (currentVacation != null && IsCompositeVacation(currentVacation))
                {
                    var originalStartDate = currentVacation.StartDate;
                    var originalDuration = (currentVacation.EndDate - originalStartDate).Days;
                    var newDuration = (newEndDate - newStartDate).Days;
                    
                    if (originalDuration != newDuration)
                    {
                        return (false, "Изменение размера составного отпуска запрещено. Составной отпуск содержит несколько частей (основной + дополнительный или дорога). Вы можете переместить его целиком, но не можете изменить его длительность.");
                    }
                }

                // The allowance is the employee's base days plus every additional vacation's days;
                // a null AdditionalVacations adds 0.
                var allowedDays = employee.VacationDays + (employee.AdditionalVacations?.Sum(a => a.Days) ?? 0);
                
                if (allowedDays <= 0)
                {
                    return (false, "Для данного сотрудника не установлены дни отпуска");
                }

                var usedDays = GetUsedVacationDays(employeeId, year);
                
                // The edited vacation is already included in the stored usage, so its old duration
                // is removed before the requested days are added. Example: allowance 28 and used
                // 20, including this 7-day vacation, leaves 13. A request for 14 payable days
                // totals 27 and passes; 16 would total 29 and fail with 15 available.
                if (currentVacation != null)
                {
                    usedDays -= currentVacation.Duration;
                }

                int requestedDays;
                // A composite vacation only moves, so its stored duration is what it consumes;
                // holidays in the new span are not recounted.
                if (currentVacation != null && IsCompositeVacation(currentVacation))
                {
                    requestedDays = currentVacation.Duration;
                }
                else
                {
                    var holidayInfo = GetHolidayInfoInVacation(newStartDate, newEndDate);
                    requestedDays = holidayInfo.payableDays;
                }

                if (usedDays + requestedDays > allowedDays)
                {
                    var availableDays = allowedDays - usedDays;
                    return (false, $"Превышен лимит дней отпуска. Доступно: {availableDays} дней, требуется: {requestedDays} дней");
                }

                return (true, "Валидация пройдена успешно");
            }
            catch (Exception ex)
            {
                Console.WriteLine("ValidateVacationChanges error: " + ex.Message);
                return (false, "Ошибка при проверке ограничений");
            }
        }

        /// <summary>
        /// A breakdown is a comma-separated list of parts such as "M:14" or "T:2". It is composite
        /// when it has more than one part, or a single travel (T:) or additional (A:) part. "M:14"
        /// alone, an empty breakdown and null are not composite. Empty entries from doubled commas
        /// are dropped before counting.
        /// </summary>
        internal bool IsCompositeVacation(Vacation vacation)
        {
            if (vacation == null || string.IsNullOrEmpty(vacation.Breakdown))
            {
                return false;
            }
            
            var parts = vacation.Breakdown.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                return true;
            }
            
            if (parts.Length == 1)
            {
                var part = parts[0];
                if (part.StartsWith("T:") || part.StartsWith("A:"))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Saves new dates for a vacation and reloads the board, returning true only when
        /// DatabaseService.UpdateVacation reports success. Composite vacations keep their stored
        /// Duration and breakdown; others take calendarDays and a rebuilt one-part breakdown, as in
        /// UpdateVacationDatesWithDuration. A missing vacation or an exception returns false.
        /// </summary>
        public bool UpdateVacationWithUsageTracking(int vacationId, DateTime newStartDate, DateTime newEndDate, int calendarDays)
        {
            try
            {
                var vacation = _databaseService.GetVacationById(vacationId);
                if (vacation == null) return false;

                vacation.StartDate = newStartDate;
                vacation.EndDate = newEndDate;
                
                if (!IsCompositeVacation(vacation))
                {
                    vacation.Duration = calendarDays;
                    if (vacation.Type == VacationPlannerWPF.Models.VacationType.Main)
                    {
                        vacation.Breakdown = $"M:{calendarDays}";
                    }
                    else if (vacation.AdditionalVacationId.HasValue)
                    {
                        vacation.Breakdown = $"A:{vacation.AdditionalVacationId.Value}:{calendarDays}";
                    }
                }

                if (_databaseService.UpdateVacation(vacation))
                {
                    // Использованные дни за старый и новый год пересчитывает сам DatabaseService.UpdateVacation
                    LoadVacationData();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("UpdateVacationWithUsageTracking error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads usage from the database for one employee and year. On error it returns 0, which
        /// ValidateVacationChanges then treats as nothing used.
        /// </summary>
        public int GetUsedVacationDays(int employeeId, int year)
        {
            try
            {
                return _databaseService.GetEmployeeUsedVacationDays(employeeId, year);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetUsedVacationDays error: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Drives TotalWidth, so a leap year adds one DayWidth of width.
        /// </summary>
        public int DaysInYear => DateTime.IsLeapYear(Year) ? 366 : 365;

        /// <summary>
        /// Example with the defaults: 365 × 3 + 200 + 150 = 1445; a leap year gives 1448.
        /// </summary>
        public double TotalWidth
        {
            get
            {
                var daysWidth = DaysInYear * DayWidth;
                return NameColumnWidth + PositionColumnWidth + daysWidth;
            }
        }

        /// <summary>
        /// One row per distinct employee on the board, counted through GetEmployeeNames. Example:
        /// 10 employees with the defaults give 35 + 10 × 25 + 40 = 325; with none, the header and
        /// stats row alone give 75.
        /// </summary>
        public double TotalHeight
        {
            get
            {
                var employeeCount = GetEmployeeNames()?.Length ?? 0;
                if (employeeCount == 0)
                {
                    return HeaderHeight + StatsRowHeight;
                }
                return HeaderHeight + (employeeCount * RowHeight) + StatsRowHeight;
            }
        }

        /// <summary>
        /// Five consecutive years, from two before to two after the current year; the constructors
        /// then start the board on next year.
        /// </summary>
        private void InitializeAvailableYears()
        {
            var currentYear = DateTime.Now.Year;
            AvailableYears = new ObservableCollection<int>
            {
                currentYear - 2,
                currentYear - 1,
                currentYear,
                currentYear + 1,
                currentYear + 2
            };
        }

        /// <summary>
        /// First fill of the filter lists, with every department, position and shift from the
        /// database selected. Unlike RefreshFilters, positions and shifts here are not narrowed by
        /// department. Names are de-duplicated, so two positions sharing a name appear once.
        /// </summary>
        private void InitializeFilters()
        {
            var departments = _databaseService.GetDepartments();
            DepartmentsForFilter.Clear();
            foreach (var dept in departments)
            {
                if (!DepartmentsForFilter.Contains(dept.Name))
                {
                    DepartmentsForFilter.Add(dept.Name);
                }
            }
            // Replaces the selection collection instead of editing it, which raises
            // PropertyChanged for SelectedDepartments.
            SelectedDepartments = new ObservableCollection<string>(DepartmentsForFilter);

            var positions = _databaseService.GetPositions();
            PositionsForFilter.Clear();
            foreach (var pos in positions)
            {
                if (!PositionsForFilter.Contains(pos.Name))
                {
                    PositionsForFilter.Add(pos.Name);
                }
            }
            SelectedPositions = new ObservableCollection<string>(PositionsForFilter);

            var shifts = _databaseService.GetShifts();
            ShiftsForFilter.Clear();
            foreach (var shift in shifts)
            {
                if (!ShiftsForFilter.Contains(shift.Name))
                {
                    ShiftsForFilter.Add(shift.Name);
                }
            }
            SelectedShifts = new ObservableCollection<string>(ShiftsForFilter);
        }

        /// <summary>
        /// Rebuilds the board. It reloads all employees and vacations, keeps employees matching all
        /// three selections, and emits one VacationVisual per vacation touching Year, or one
        /// placeholder for an employee with none. The new collection is assigned in one step at the
        /// end and the size properties are raised, so views see a single replacement. On error the
        /// previous board stays and the message is logged.
        /// </summary>
        public void LoadVacationData()
        {
            try
            {
                var employees = _databaseService.GetEmployees();
                var vacations = _databaseService.GetVacations();

                _allEmployees.Clear();
                foreach (var employee in employees)
                {
                    _allEmployees.Add(employee);
                }

                var visuals = new ObservableCollection<VacationVisual>();
                var employeeColors = new Dictionary<string, System.Windows.Media.Color>();

                bool anyDepartmentSelected = SelectedDepartments.Any();
                bool anyPositionSelected = SelectedPositions.Any();
                bool anyShiftSelected = SelectedShifts.Any();

                List<Employee> filteredEmployees;

                // If any filter has nothing selected the board is empty, even when the other two
                // are full.
                if (!anyDepartmentSelected || !anyPositionSelected || !anyShiftSelected)
                {
                    filteredEmployees = new List<Employee>();
                }
                else
                {
                    filteredEmployees = employees.Where(e =>
                    {
                        bool depMatch = SelectedDepartments.Contains(e.Department);
                        bool posMatch = SelectedPositions.Contains(e.Position);
                        bool shiftMatch = SelectedShifts.Contains(e.Shift);
                        return depMatch && posMatch && shiftMatch;
                    }).ToList();
                }

                foreach (var employee in filteredEmployees)
                {
                    var employeeVacations = vacations.Where(v => v.EmployeeId == employee.Id);

                    // The color comes from the low three bytes of the name's hash code and is
                    // cached per name. Every bar of one employee, and of employees sharing a name,
                    // therefore gets the same color within a load.
                    if (!employeeColors.TryGetValue(employee.Name, out var color))
                    {
                        var hash = employee.Name.GetHashCode();
                        var r = (byte)((hash & 0xFF0000) >> 16);
                        var g = (byte)((hash & 0x00FF00) >> 8);
                        var b = (byte)(hash & 0x0000FF);
                        color = System.Windows.Media.Color.FromRgb(r, g, b);
                        employeeColors[employee.Name] = color;
                    }

                    // A vacation counts when it starts or ends in Year, so one running from
                    // December into January appears on both years' boards.
                    var vacationsInYear = employeeVacations.Where(v => 
                        v.StartDate.Year == Year || v.EndDate.Year == Year);

                    if (vacationsInYear.Any())
                    {
                        foreach (var vacation in vacationsInYear)
                        {
                            visuals.Add(new VacationVisual
                            {
                                VacationId = vacation.Id,
                                EmployeeId = vacation.EmployeeId,
                                StartDate = vacation.StartDate,
                                EndDate = vacation.EndDate,
                                EmployeeName = employee.Name,
                                Position = employee.Position,
                                Department = employee.Department,
                                Shift = employee.Shift,
                                Duration = vacation.Duration,
                                Color = color,
                                ToolTip = GetVacationToolTip(vacation, employee)
                            });
                        }
                    }
                    else
                    {
                        // A placeholder with VacationId 0 and DateTime.MinValue dates keeps the
                        // employee as a row; GetMonthlyStats skips it by VacationId.
                        visuals.Add(new VacationVisual
                        {
                            VacationId = 0,
                            EmployeeId = employee.Id,
                            StartDate = DateTime.MinValue,
                            EndDate = DateTime.MinValue,
                            EmployeeName = employee.Name,
                            Position = employee.Position,
                            Department = employee.Department,
                            Shift = employee.Shift,
                            Color = System.Windows.Media.Colors.LightGray,
                            ToolTip = "Нет запланированных отпусков"
                        });
                    }
                }

                VacationVisuals = visuals;
                OnPropertyChanged(nameof(TotalHeight));
                OnPropertyChanged(nameof(TotalWidth));
            }
            catch (Exception ex)
            {
                Console.WriteLine("LoadVacationData error: " + ex.Message);
            }
        }

        /// <summary>
        /// Month labels for the header, starting with January; GetMonthName returns the same
        /// strings to match VacationPercentage.Month.
        /// </summary>
        public string[] GetMonthNames()
        {
            return new[]
            {
                "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь",
                "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь"
            };
        }

        /// <summary>
        /// Saves moved dates and recomputes what the vacation consumes. A composite one keeps its
        /// stored duration; any other gets the payable days of the new span from
        /// GetHolidayInfoInVacation. Returns nothing, so success shows only as the reloaded board.
        /// </summary>
        public void UpdateVacationDates(int vacationId, DateTime newStartDate, DateTime newEndDate)
        {
            try
            {
                var vacation = _databaseService.GetVacationById(vacationId);
                if (vacation == null) return;

                if (IsCompositeVacation(vacation))
                {
                    UpdateVacationWithUsageTracking(vacationId, newStartDate, newEndDate, vacation.Duration);
                }
                else
                {
                    var holidayInfo = GetHolidayInfoInVacation(newStartDate, newEndDate);
                    UpdateVacationWithUsageTracking(vacationId, newStartDate, newEndDate, holidayInfo.payableDays);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("UpdateVacationDates error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads straight from the database, not from the loaded board.
        /// </summary>
        public VacationPlannerWPF.Models.Vacation? GetVacationById(int vacationId)
        {
            return _databaseService.GetVacationById(vacationId);
        }

        /// <summary>
        /// Day counts per month of Year, with February giving 29 in leap years, so the twelve
        /// values add up to DaysInYear.
        /// </summary>
        public int[] GetDaysInMonths()
        {
            return Enumerable.Range(1, 12)
                .Select(month => DateTime.DaysInMonth(Year, month))
                .ToArray();
        }

        /// <summary>
        /// Row order for the board: one entry per EmployeeId, ordered by full name, shown as
        /// initials. GetEmployeePositions and GetEmployeeIndexById build the same order, so any
        /// change to the grouping or sort here must be matched there or names, positions and bars
        /// fall out of line.
        /// </summary>
        public string[] GetEmployeeNames()
        {
            return VacationVisuals
                .GroupBy(v => v.EmployeeId)
                .Select(g => g.First())
                .OrderBy(v => v.EmployeeName)
                .ToArray()
                .Select(v => v.EmployeeName)
                .Select(fullName => ConvertToInitials(fullName))
                .ToArray();
        }

        /// <summary>
        /// Turns "Surname Name Patronymic" into "Surname N.P." Two words give "Surname N.", one
        /// word is returned unchanged, and blank input gives an empty string.
        /// </summary>
        private string ConvertToInitials(string? fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
                return string.Empty;
            
            try
            {
                var parts = fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    return string.Empty;
                
                if (parts.Length == 1)
                    return parts[0];
                
                var lastName = parts[0];
                var firstNameInitial = parts.Length > 1 ? parts[1][0] + "." : "";
                var middleNameInitial = parts.Length > 2 ? parts[2][0] + "." : "";
                
                return (lastName + " " + firstNameInitial + middleNameInitial).Trim();
            }
            catch (Exception)
            {
                return fullName ?? string.Empty;
            }
        }

        /// <summary>
        /// Positions in the same row order as GetEmployeeNames.
        /// </summary>
        public string[] GetEmployeePositions()
        {
            return VacationVisuals
                .GroupBy(v => v.EmployeeId)
                .Select(g => g.First())
                .OrderBy(v => v.EmployeeName)
                .ToArray()
                .Select(v => v.Position)
                .ToArray();
        }

        /// <summary>
        /// Row index of an employee in the board order used by GetEmployeeNames, or -1 when the
        /// employee is filtered out or absent.
        /// </summary>
        public int GetEmployeeIndexById(int employeeId)
        {
            var employees = VacationVisuals
                .GroupBy(v => v.EmployeeId)
                .Select(g => g.First())
                .OrderBy(v => v.EmployeeName)
                .ToArray();

            for (int i = 0; i < employees.Length; i++)
            {
                if (employees[i].EmployeeId == employeeId)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Peak load for a month of Year. For each day it counts the vacation bars covering that
        /// day, keeps the maximum, and relates it to the number of rows on the board. Example: 8
        /// rows and at most 3 bars on one day give (37.5, 3). Each VacationVisual counts
        /// separately, so one employee with two bars on the same day counts twice. A month outside
        /// 1–12 makes the DateTime constructor throw, which is caught and gives (0, 0).
        /// </summary>
        public (double percentage, int count) GetMonthlyStats(int month)
        {
            try
            {
                var employeeNames = GetEmployeeNames();
                if (employeeNames.Length == 0)
                {
                    return (0, 0);
                }

                var monthStart = new DateTime(Year, month, 1);
                // Last day of the month; the loop below runs over every day from the 1st to it
                // inclusive.
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);

                int maxEmployeesOnVacation = 0;

                for (int day = 0; day <= (monthEnd - monthStart).Days; day++)
                {
                    var currentDate = monthStart.AddDays(day);

                    var employeesOnVacation = VacationVisuals
                        .Count(v => v.VacationId > 0 && 
                                   v.StartDate <= currentDate && 
                                   v.EndDate >= currentDate);

                    if (employeesOnVacation > maxEmployeesOnVacation)
                    {
                        maxEmployeesOnVacation = employeesOnVacation;
                    }
                }

                // Rounded to one decimal place on return.
                var percentage = employeeNames.Length > 0 ? 
                    (double)maxEmployeesOnVacation / employeeNames.Length * 100 : 0;

                return (Math.Round(percentage, 1), maxEmployeesOnVacation);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetMonthlyStats error: {ex.Message}");
                return (0, 0);
            }
        }

        /// <summary>
        /// Each Show method sets the text first, then the flag; the Hide methods leave the text as
        /// it was.
        /// </summary>
        public void ShowDragPopup(string text)
        {
            DragPopupText = text;
            IsDragPopupVisible = true;
        }

        public void HideDragPopup()
        {
            IsDragPopupVisible = false;
        }

        public void ShowResizePopup(string text)
        {
            ResizePopupText = text;
            IsResizePopupVisible = true;
        }

        public void HideResizePopup()
        {
            IsResizePopupVisible = false;
        }

        public void ShowPopup(string text)
        {
            PopupText = text;
            IsPopupVisible = true;
        }

        public void HidePopup()
        {
            IsPopupVisible = false;
        }

        /// <summary>
        /// Raised after the year, filters or percentages change so the view can repaint the board;
        /// it carries no details.
        /// </summary>
        public event EventHandler? RedrawNeeded;

        private void NotifyRedrawNeeded()
        {
            RedrawNeeded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds PositionsForFilter from the positions of the selected departments,
        /// de-duplicated by name, and keeps only previously selected positions that are still
        /// offered. With no department selected, both the list and the selection are left empty,
        /// which in turn makes UpdateFilteredShifts empty the shifts.
        /// </summary>
        public void UpdateFilteredPositions()
        {
            var savedPositions = SelectedPositions.ToList();
            
            PositionsForFilter.Clear();
            var departments = _databaseService.GetDepartments();

            if (!SelectedDepartments.Any())
            {
                SelectedPositions.Clear();
                return;
            }

            foreach (var dept in departments.Where(d => SelectedDepartments.Contains(d.Name)))
            {
                foreach (var pos in dept.Positions)
                {
                    if (!PositionsForFilter.Contains(pos.Name))
                    {
                        PositionsForFilter.Add(pos.Name);
                    }
                }
            }
            
            SelectedPositions.Clear();
            foreach (var pos in savedPositions)
            {
                if (PositionsForFilter.Contains(pos))
                {
                    SelectedPositions.Add(pos);
                }
            }
        }

        /// <summary>
        /// Builds a multi-line tooltip: employee, period, total duration, then one line per
        /// breakdown part. Parts are "M:days", "T:days" and "A:id:days"; for the last, the
        /// additional vacation's name is looked up by id among the employee's AdditionalVacations.
        /// A two-field "A:days" falls back to a generic label. Parts with fewer than two fields, or
        /// of an unknown type, add no line. An empty breakdown yields one line chosen by
        /// vacation.Type.
        /// </summary>
        public string GetVacationToolTip(Vacation vacation, Employee employee)
        {
            if (vacation == null)
            {
                return string.Empty;
            }

            var lines = new List<string>
            {
                "Сотрудник: " + (employee?.Name ?? vacation.EmployeeName),
                $"Период: {vacation.StartDate:dd.MM.yyyy} - {vacation.EndDate:dd.MM.yyyy}",
                $"Общая длительность: {vacation.Duration} дн.",
                string.Empty,
                "Состав отпуска:"
            };

            if (string.IsNullOrEmpty(vacation.Breakdown))
            {
                var typeName = vacation.Type == VacationType.Main ? "Основной отпуск" : "Дополнительный отпуск";
                lines.Add($" • {typeName}: {vacation.Duration} дн.");
            }
            else
            {
                var parts = vacation.Breakdown.Split(',', StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    var subParts = part.Split(':');
                    if (subParts.Length >= 2)
                    {
                        var type = subParts[0];
                        switch (type)
                        {
                            case "M":
                                lines.Add(" • Основной отпуск: " + subParts[1] + " дн.");
                                break;
                            case "T":
                                lines.Add(" • Дорога (в пути): " + subParts[1] + " дн.");
                                break;
                            case "A":
                                // Example: "A:3:7" with an additional vacation of id 3 shows its
                                // name and 7 days; if no id 3 exists, a generic label is shown
                                // with 7 days.
                                if (subParts.Length >= 3 && int.TryParse(subParts[1], out var addId))
                                {
                                    var addName = employee?.AdditionalVacations?.FirstOrDefault(a => a.Id == addId)?.Name ?? "Дополнительный отпуск";
                                    lines.Add($" • {addName}: {subParts[2]} дн.");
                                }
                                else
                                {
                                    lines.Add(" • Дополнительный отпуск: " + subParts[1] + " дн.");
                                }
                                break;
                        }
                    }
                }
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Rebuilds ShiftsForFilter from shifts whose PositionId belongs to any position with a
        /// selected name, so equal position names in different departments all contribute. Shift
        /// names are de-duplicated, and previous selections are kept only if still offered. With no
        /// position selected, both the list and the selection end up empty.
        /// </summary>
        public void UpdateFilteredShifts()
        {
            var savedShifts = SelectedShifts.ToList();
            ShiftsForFilter.Clear();
            
            if (!SelectedPositions.Any())
            {
                SelectedShifts.Clear();
                return;
            }

            var shifts = _databaseService.GetShifts().AsEnumerable();
            var selectedPositionIds = _databaseService.GetPositions()
                .Where(p => SelectedPositions.Contains(p.Name))
                .Select(p => p.Id)
                .ToList();

            foreach (var shiftName in shifts.Where(s => selectedPositionIds.Contains(s.PositionId))
                                           .Select(s => s.Name)
                                           .Distinct())
            {
                if (!ShiftsForFilter.Contains(shiftName))
                {
                    ShiftsForFilter.Add(shiftName);
                }
            }
            
            SelectedShifts.Clear();
            foreach (var shift in savedShifts)
            {
                if (ShiftsForFilter.Contains(shift))
                {
                    SelectedShifts.Add(shift);
                }
            }
        }

        /// <summary>
        /// Looks up the allowed share by the month's name and returns 50 when percentages are not
        /// loaded or no entry matches. Month numbers outside 1–12 map to an empty name and so also
        /// give 50, unless an entry has an empty month.
        /// </summary>
        public int GetAllowedPercentageForMonth(int month)
        {
            var monthName = GetMonthName(month);
            var percentage = VacationPercentages?.FirstOrDefault(vp => vp.Month == monthName);
            return percentage?.Percentage ?? 50;
        }

        /// <summary>
        /// Must produce exactly the strings stored in VacationPercentage.Month, the same ones
        /// GetMonthNames returns.
        /// </summary>
        private string GetMonthName(int month)
        {
            return month switch
            {
                1 => "Январь",
                2 => "Февраль",
                3 => "Март",
                4 => "Апрель",
                5 => "Май",
                6 => "Июнь",
                7 => "Июль",
                8 => "Август",
                9 => "Сентябрь",
                10 => "Октябрь",
                11 => "Ноябрь",
                12 => "Декабрь",
                _ => ""
            };
        }

        /// <summary>
        /// Uses a DatabaseService of its own rather than the shared field. The collection is
        /// cleared and refilled in place, so bindings to VacationPercentages stay attached to the
        /// same instance.
        /// </summary>
        public void LoadVacationPercentages()
        {
            try
            {
                var databaseService = new DatabaseService();
                var dbPercentages = databaseService.GetVacationPercentages();
                
                VacationPercentages.Clear();
                foreach (var percentage in dbPercentages)
                {
                    VacationPercentages.Add(percentage);
                }
                
                Console.WriteLine($"Loaded {VacationPercentages.Count} vacation percentages");
            }
            catch (Exception ex)
            {
                Console.WriteLine("LoadVacationPercentages error: " + ex.Message);
            }
        }

        /// <summary>
        /// Only finds employees present in the last LoadVacationData, regardless of filters.
        /// </summary>
        public Employee? GetEmployeeById(int employeeId)
        {
            return _allEmployees.FirstOrDefault(e => e.Id == employeeId);
        }

        /// <summary>
        /// Base allowance for a position: 28 when the id is unknown or the lookup fails.
        /// </summary>
        public int GetVacationDaysForPosition(int positionId)
        {
            try
            {
                var positions = _databaseService.GetPositions();
                var position = positions.FirstOrDefault(p => p.Id == positionId);
                return position?.VacationDays ?? 28;
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetVacationDaysForPosition error: " + ex.Message);
                return 28;
            }
        }

        /// <summary>
        /// Reads all holidays and keeps the dates in the given year. A failure yields an empty
        /// list, so holiday-aware calculations then proceed as if there were none.
        /// </summary>
        public List<DateTime> GetHolidaysForYear(int year)
        {
            try
            {
                return _databaseService.GetHolidays()
                    .Where(h => h.Date.Year == year)
                    .Select(h => h.Date)
                    .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetHolidaysForYear error: {ex.Message}");
                return new List<DateTime>();
            }
        }

        /// <summary>
        /// Counts weekdays in the inclusive span that are not stored holidays. Holidays come only
        /// from the start date's year. Example: Monday to the next Sunday with no holidays gives 5.
        /// </summary>
        public int CalculateActualVacationDuration(DateTime startDate, DateTime endDate)
        {
            int actualDuration = 0;
            var current = startDate;
            var holidays = GetHolidaysForYear(startDate.Year);

            while (current <= endDate)
            {
                bool isWeekend = current.DayOfWeek == DayOfWeek.Saturday || current.DayOfWeek == DayOfWeek.Sunday;
                bool isHoliday = holidays.Contains(current.Date);

                if (!isWeekend && !isHoliday)
                {
                    actualDuration++;
                }
                current = current.AddDays(1);
            }

            Console.WriteLine($"Фактическая длительность отпуска: {actualDuration} дней (с {startDate:dd.MM} по {endDate:dd.MM})");
            return actualDuration;
        }

        /// <summary>
        /// True when the employee has another vacation sharing at least one day with the new span.
        /// Both ends are inclusive, so 1–10 June and 10–15 June overlap. Candidates are
        /// pre-filtered by year: start or end in the new start's year, or start in the new end's
        /// year. excludeVacationId keeps the edited vacation from matching itself. Errors are
        /// logged and reported as no overlap.
        /// </summary>
        public bool HasOverlappingVacations(int employeeId, DateTime newStartDate, DateTime newEndDate, int excludeVacationId = 0)
        {
            try
            {
                var employeeVacations = _databaseService.GetVacations()
                    .Where(v => v.EmployeeId == employeeId && v.Id != excludeVacationId && 
                               (v.StartDate.Year == newStartDate.Year || v.EndDate.Year == newStartDate.Year || v.StartDate.Year == newEndDate.Year))
                    .ToList();

                foreach (var vacation in employeeVacations)
                {
                    if (newStartDate <= vacation.EndDate && newEndDate >= vacation.StartDate)
                    {
                        Console.WriteLine($"Обнаружено пересечение с отпуском: {vacation.StartDate:dd.MM} - {vacation.EndDate:dd.MM}");
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("HasOverlappingVacations error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Generated hook for Year: every change, including the one in the constructors, reloads
        /// the board and requests a redraw.
        /// </summary>
        partial void OnYearChanged(int value) 
        { 
            LoadVacationData(); 
            NotifyRedrawNeeded(); 
        }
        
        /// <summary>
        /// On a department filter change, positions are narrowed first and then the board is
        /// reloaded; shifts are not re-narrowed here.
        /// </summary>
        partial void OnSelectedDepartmentFilterChanged(string value) 
        { 
            UpdateFilteredPositions();
            LoadVacationData(); 
            NotifyRedrawNeeded(); 
        }
        
        /// <summary>
        /// On a position filter change, shifts are narrowed before the reload.
        /// </summary>
        partial void OnSelectedPositionFilterChanged(string value) 
        { 
            UpdateFilteredShifts();
            LoadVacationData(); 
            NotifyRedrawNeeded(); 
        }
        
        /// <summary>
        /// A shift filter change only reloads and redraws.
        /// </summary>
        partial void OnSelectedShiftFilterChanged(string value) 
        { 
            LoadVacationData(); 
            NotifyRedrawNeeded(); 
        }
    }
}
