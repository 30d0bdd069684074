/*
 * Lists vacations from a MainViewModel and reorders them when a column header is clicked. On load
 * it maps column keys to their arrow TextBlocks. It then makes the view model reload departments,
 * employees and vacations and build its filtered collections, creating a new view model if the
 * DataContext is not one. A header click reads the column key from the Border's Tag, toggles or
 * resets the direction kept in this control, updates the arrows and rebuilds the Vacations
 * collection in sorted order. A column sorts and shows its arrow only when its Tag, its indicator
 * key and its case in SortVacations use the same string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VacationPlannerWPF.ViewModels;
using VacationPlannerWPF.Models;

namespace VacationPlannerWPF.Views
{
    public partial class VacationsView : UserControl
    {
        /// <summary>
        /// Key of the column sorted last, empty until the first header click, so the first click on
        /// any column sorts ascending.
        /// </summary>
        private string _currentSortColumn = string.Empty;
        /// <summary>
        /// Used only once _currentSortColumn is set, and flipped by repeated clicks on the same
        /// column.
        /// </summary>
        private ListSortDirection _currentSortDirection;
        /// <summary>
        /// Maps each column key to its arrow, filled in OnLoaded; a column whose indicator isn't
        /// found there never shows an arrow.
        /// </summary>
        private Dictionary<string, TextBlock> _sortIndicators = new();

        public VacationsView()
        {
            InitializeComponent();

            // Named elements and a DataContext inherited from a parent are available by Loaded,
            // which is why setup waits for it.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Сохраняем ссылки на индикаторы сортировки
            var indicatorPersonnelNumber = FindName("SortIndicatorPersonnelNumber") as TextBlock;
            if (indicatorPersonnelNumber != null)
                _sortIndicators["PersonnelNumber"] = indicatorPersonnelNumber;

            var indicatorEmployeeName = FindName("SortIndicatorEmployeeName") as TextBlock;
            if (indicatorEmployeeName != null)
                _sortIndicators["EmployeeName"] = indicatorEmployeeName;

            var indicatorPosition = FindName("SortIndicatorPosition") as TextBlock;
            if (indicatorPosition != null)
                _sortIndicators["Position"] = indicatorPosition;

            var indicatorDepartment = FindName("SortIndicatorDepartment") as TextBlock;
            if (indicatorDepartment != null)
                _sortIndicators["Department"] = indicatorDepartment;

            var indicatorStartDate = FindName("SortIndicatorStartDate") as TextBlock;
            if (indicatorStartDate != null)
                _sortIndicators["StartDate"] = indicatorStartDate;

            var indicatorEndDate = FindName("SortIndicatorEndDate") as TextBlock;
            if (indicatorEndDate != null)
                _sortIndicators["EndDate"] = indicatorEndDate;

            var indicatorDuration = FindName("SortIndicatorDuration") as TextBlock;
            if (indicatorDuration != null)
                _sortIndicators["Duration"] = indicatorDuration;

            // Получаем ViewModel из DataContext
            var viewModel = DataContext as MainViewModel;
            if (viewModel != null)
            {
                Console.WriteLine("VacationsView: MainViewModel найден в DataContext");

                // Принудительно перезагружаем данные из базы
                viewModel.LoadDepartments();
                viewModel.LoadEmployees();
                viewModel.LoadVacations();
                viewModel.RefreshVacationsOnly();

                // Инициализируем отфильтрованные коллекции после загрузки данных
                viewModel.InitializeFilteredCollections();

                Console.WriteLine($"VacationsView: Загружено {viewModel.Vacations?.Count ?? 0} отпусков");
                Console.WriteLine($"VacationsView: Сотрудников {viewModel.Employees?.Count ?? 0}");
                Console.WriteLine($"VacationsView: Отделов {viewModel.Departments?.Count ?? 0}");
                Console.WriteLine($"VacationsView: DepartmentsForFilter {viewModel.DepartmentsForFilter?.Count ?? 0}");
            }
            else
            {
                Console.WriteLine($"VacationsView: ОШИБКА! DataContext не MainViewModel. Тип: {DataContext?.GetType()}");

                // Создаём новый ViewModel если нужно
                var newViewModel = new MainViewModel();
                DataContext = newViewModel;
                newViewModel.LoadDepartments();
                newViewModel.LoadEmployees();
                newViewModel.LoadVacations();
                newViewModel.RefreshVacationsOnly();
                newViewModel.InitializeFilteredCollections();
                Console.WriteLine($"VacationsView: Создан новый MainViewModel, загружено {newViewModel.Vacations?.Count ?? 0} отпусков");
            }
        }

        private void SortHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only Border headers whose Tag is a string are handled, and that string is the column
            // key.
            if (sender is Border border && border.Tag is string columnName)
            {
                var viewModel = DataContext as MainViewModel;
                if (viewModel != null)
                {
                    // Определяем направление сортировки
                    if (_currentSortColumn == columnName)
                    {
                        // Меняем направление
                        _currentSortDirection = _currentSortDirection == ListSortDirection.Ascending
                            ? ListSortDirection.Descending
                            : ListSortDirection.Ascending;
                    }
                    else
                    {
                        // Новый столбец - сортируем от меньшего к большему
                        _currentSortColumn = columnName;
                        _currentSortDirection = ListSortDirection.Ascending;
                    }

                    // Обновляем индикаторы
                    UpdateSortIndicators(columnName);

                    // Сортируем данные
                    SortVacations(viewModel, columnName, _currentSortDirection);
                }
            }
        }

        private void UpdateSortIndicators(string activeColumn)
        {
            // Скрываем все индикаторы
            foreach (var indicator in _sortIndicators.Values)
            {
                // Hidden rather than Collapsed keeps each arrow's space reserved, so header widths
                // stay the same when the active column changes.
                indicator.Visibility = Visibility.Hidden;
            }

            // Показываем индикатор для активного столбца
            if (_sortIndicators.TryGetValue(activeColumn, out var activeIndicator))
            {
                activeIndicator.Visibility = Visibility.Visible;
                activeIndicator.Text = _currentSortDirection == ListSortDirection.Ascending ? "▲" : "▼";
            }
        }

        private void SortVacations(MainViewModel viewModel, string columnName, ListSortDirection direction)
        {
            var collection = viewModel.Vacations;
            // A null or empty collection has nothing to reorder.
            if (collection == null || collection.Count == 0)
                return;

            IOrderedEnumerable<Vacation> sorted;

            switch (columnName)
            {
                case "PersonnelNumber":
                    // Personnel numbers sort as integers through GetNumericValue, so "9" comes
                    // before "10", unlike plain string order.
                    sorted = direction == ListSortDirection.Ascending
                        ? collection.OrderBy(v => GetNumericValue(v.EmployeePersonnelNumber))
                        : collection.OrderByDescending(v => GetNumericValue(v.EmployeePersonnelNumber));
                    break;

                case "EmployeeName":
                    sorted = direction == ListSortDirection.Ascending
                        ? collection.OrderBy(v => v.EmployeeName ?? "")
                        : collection.OrderByDescending(v => v.EmployeeName ?? "");
                    break;

                case "Position":
                    sorted = direction == ListSortDirection.Ascending
                        ? collection.OrderBy(v => v.Position ?? "")
                        : collection.OrderByDescending(v => v.Position ?? "");
                    break;

                case "Department":
                    sorted = direction == ListSortDirection.Ascending
                        ? collection.OrderBy(v => v.Department ?? "")
                        : collection.OrderByDescending(v => v.Department ?? "");
                    break;

                case "StartDate":
                    sorted = direction == ListSortDirection.Ascending
                        ? collection.OrderBy(v => v.StartDate)
                        : collection.OrderByDescending(v => v.StartDate);
                    break;

                case "EndDate":
                    sorted = direction == ListSortDirection.Ascending
                        ? collection.OrderBy(v => v.EndDate)
                        : collection.OrderByDescending(v => v.EndDate);
                    break;

                case "Duration":
                    sorted = direction == ListSortDirection.Ascending
                        ? collection.OrderBy(v => v.Duration)
                        : collection.OrderByDescending(v => v.Duration);
                    break;

                default:
                    // An unrecognised key leaves the collection in its current order.
                    return;
            }

            // The ordering is lazy over this same collection, so it is copied to a list first;
            // clearing before that would leave nothing to enumerate.
            var sortedList = sorted.ToList();
            // Clearing and re-adding keeps the same collection instance that the view model
            // exposes instead of assigning a new one.
            collection.Clear();
            foreach (var item in sortedList)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Builds a sort key from a personnel number. A plain integer is parsed directly; otherwise
        /// all digits are joined and parsed, so "A-012" becomes 12. Empty or digit-free values, and
        /// digits that overflow int, give int.MaxValue, which sorts them last when ascending and
        /// first when descending.
        /// </summary>
        private int GetNumericValue(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return int.MaxValue;

            if (int.TryParse(value, out var number))
                return number;

            // Digits are joined from anywhere in the string, so "12-3" becomes 123.
            var digits = new string(value.Where(char.IsDigit).ToArray());
            if (!string.IsNullOrEmpty(digits) && int.TryParse(digits, out number))
                return number;

            return int.MaxValue;
        }
    }
}
