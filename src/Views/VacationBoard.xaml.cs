using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using VacationPlannerWPF.ViewModels;
using VacationPlannerWPF.Models;
using VacationPlannerWPF.Services;

namespace VacationPlannerWPF.Views
{
    public partial class VacationBoard : UserControl
    {
        /// <summary>
        /// Code-behind that draws the whole board by hand on MainCanvas: header, grid, names,
        /// statistics and one Rectangle per vacation day. Every redraw clears and rebuilds all
        /// children. Drag and resize work on previews and write through the ViewModel.
        /// </summary>
        private VacationBoardViewModel _viewModel;
        private Canvas? _mainCanvas;
        private ComboBox? _yearComboBox;
        private LicenseManager _licenseManager;
        
        // *** ПЕРЕМЕННЫЕ ДЛЯ ДВИГАНИЯ ОТПУСКОВ ***
        private VacationVisual? _draggedVacation;
        private Point _dragStartPoint;
        /// <summary>
        /// Day indices are counted from January 1 of Year and are not clamped, so they can be
        /// negative or beyond DaysInYear for vacations crossing the year boundary.
        /// </summary>
        private int _originalStartDay;
        private int _originalEndDay;
        private bool _isDragging = false;
        private Border? _dragPreviewRect;

        // *** ПЕРЕМЕННЫЕ ДЛЯ ИЗМЕНЕНИЯ РАЗМЕРА ОТПУСКОВ ***
        private VacationVisual? _resizedVacation;
        private Point _resizeStartPoint;
        /// <summary>
        /// Last move position. FinishResize computes the offset from this value, not from the
        /// button-up position.
        /// </summary>
        private Point _lastResizePoint;
        /// <summary>
        /// Only the exact values "left" and "right" change a date. Null or any other value leaves
        /// both dates unchanged.
        /// </summary>
        private string _resizeEdge; // "left" или "right"
        private bool _isResizing = false;
        private int _originalResizeStartDay;
        private int _originalResizeEndDay;
        private Border? _resizePreviewRect;

        // *** ПЕРЕМЕННЫЕ ДЛЯ ТАЩЕНИЯ ОТПУСКОВ ***
        private Point _lastDragPoint;
        
       private VacationVisual? _hoveredVacation = null; // Для отслеживания отпуска под курсором

// Переменные для доступа к контролам
        private Button? _departmentButton;
        private Button? _positionButton;
        private Button? _shiftButton;
        private ListBox? _departmentsListBox;
        private ListBox? _positionsListBox;
        private ListBox? _shiftsListBox;

        /// <summary>
        /// The casts truncate, so a width of 150.9 becomes 150. Every x position uses these integer
        /// widths.
        /// </summary>
        public int NameColumnWidth => (int)(_viewModel?.NameColumnWidth ?? 150);
        public int PositionColumnWidth => (int)(_viewModel?.PositionColumnWidth ?? 120);
        public int DaysInYear => _viewModel?.DaysInYear ?? 365;
        public double DayWidth => _viewModel?.DayWidth ?? 3;
        public double TotalWidth => _viewModel?.TotalWidth ?? 1200;
        
        private List<Border> _overlapRects = new List<Border>();
        private List<UIElement> _vacationElements = new List<UIElement>();
        /// <summary>
        /// Keyed by the VacationVisual instance from the current VacationVisuals and rebuilt on
        /// every draw. A lookup with an instance from an older load finds nothing.
        /// </summary>
        private Dictionary<VacationVisual, List<UIElement>> _vacationControls = new Dictionary<VacationVisual, List<UIElement>>();

        /// <summary>
        /// The board works without XAML bindings for drawing. DataContext serves the XAML, while
        /// RedrawNeeded and SizeChanged both go through UpdateAutoWidth, which recalculates
        /// DayWidth before redrawing.
        /// </summary>
        public VacationBoard()
        {
            InitializeComponent();
            _viewModel = new VacationBoardViewModel();
            _licenseManager = new LicenseManager();
            this.DataContext = _viewModel;

            // Подписываемся на событие RedrawNeeded для прямого вызова автообновления ширины
            _viewModel.RedrawNeeded += (s, e) =>
            {
                UpdateAutoWidth();
            };

            this.Loaded += VacationBoard_Loaded;
            
            // Подписываемся на изменения размера для обновления ширины
            this.SizeChanged += VacationBoard_SizeChanged;
        }

        private void VacationBoard_Loaded(object sender, RoutedEventArgs e)
        {
            // *** ПОЛУЧАЕМ ССЫЛКИ НА КОНТРОЛЫ ИЗ XAML ***
            _mainCanvas = MainCanvas;
            _yearComboBox = YearComboBox;
            _departmentButton = DepartmentButton;
            _positionButton = PositionButton;
            _shiftButton = ShiftButton;
            _departmentsListBox = DepartmentsListBox;
            _positionsListBox = PositionsListBox;
            _shiftsListBox = ShiftsListBox;

            // Подписываемся на события (сначала отписываемся: Loaded приходит при каждом возврате на вкладку)
            if (_yearComboBox != null)
            {
                // Removing a handler that is not attached does nothing, so the first load behaves
                // the same as later ones.
                _yearComboBox.SelectionChanged -= YearComboBox_SelectionChanged;
                _yearComboBox.SelectionChanged += YearComboBox_SelectionChanged;
            }

            // Подписываемся на события мыши для холста
            if (_mainCanvas != null)
            {
                _mainCanvas.MouseDown -= MainCanvas_MouseDown;
                _mainCanvas.MouseMove -= MainCanvas_MouseMove;
                _mainCanvas.MouseUp -= MainCanvas_MouseUp;
                _mainCanvas.MouseLeave -= MainCanvas_MouseLeave;
                _mainCanvas.MouseDown += MainCanvas_MouseDown;
                _mainCanvas.MouseMove += MainCanvas_MouseMove;
                _mainCanvas.MouseUp += MainCanvas_MouseUp;
                _mainCanvas.MouseLeave += MainCanvas_MouseLeave;
            }

            // RefreshData already selects all items with handlers detached.
            // InitializeDefaultSelection then copies those selections into the ViewModel, and
            // UpdateAutoWidth draws once all of that is in place.
            RefreshData();
            
            // Устанавливаем выбор по умолчанию для списков
            InitializeDefaultSelection();
            
            // Устанавливаем ширину на основе доступного пространства
            UpdateAutoWidth();
        }

        // Метод для инициализации выбора по умолчанию
        private void InitializeDefaultSelection()
        {
            // Устанавливаем выбор по умолчанию для подразделений
            if (_departmentsListBox != null && _departmentsListBox.ItemsSource != null)
            {
                // Временно отключаем обработчик события, чтобы избежать циклического обновления
                _departmentsListBox.SelectionChanged -= DepartmentsListBox_SelectionChanged;
                // With the handler detached, SelectAll does not reach the ViewModel, so the
                // selection is copied by hand below. Cast<string> throws if the list items are not
                // strings.
                _departmentsListBox.SelectAll();
                _departmentsListBox.SelectionChanged += DepartmentsListBox_SelectionChanged;
                
                UpdateSelectedItemsText(_departmentButton, _departmentsListBox);
                
                // Обновляем ViewModel с выбранными значениями
                _viewModel.SelectedDepartments.Clear();
                foreach (string dept in _departmentsListBox.SelectedItems.Cast<string>())
                {
                    _viewModel.SelectedDepartments.Add(dept);
                }
            }
            
            // Устанавливаем выбор по умолчанию для должностей
            if (_positionsListBox != null && _positionsListBox.ItemsSource != null)
            {
                // Временно отключаем обработчик события, чтобы избежать циклического обновления
                _positionsListBox.SelectionChanged -= PositionsListBox_SelectionChanged;
                _positionsListBox.SelectAll();
                _positionsListBox.SelectionChanged += PositionsListBox_SelectionChanged;
                
                UpdateSelectedItemsText(_positionButton, _positionsListBox);
                
                // Обновляем ViewModel с выбранными значениями
                _viewModel.SelectedPositions.Clear();
                foreach (string pos in _positionsListBox.SelectedItems.Cast<string>())
                {
                    _viewModel.SelectedPositions.Add(pos);
                }
            }
            
            // Устанавливаем выбор по умолчанию для сменности
            if (_shiftsListBox != null && _shiftsListBox.ItemsSource != null)
            {
                // Временно отключаем обработчик события, чтобы избежать циклического обновления
                _shiftsListBox.SelectionChanged -= ShiftsListBox_SelectionChanged;
                _shiftsListBox.SelectAll();
                _shiftsListBox.SelectionChanged += ShiftsListBox_SelectionChanged;
                
                UpdateSelectedItemsText(_shiftButton, _shiftsListBox);
                
                // Обновляем ViewModel с выбранными значениями
                _viewModel.SelectedShifts.Clear();
                foreach (string shift in _shiftsListBox.SelectedItems.Cast<string>())
                {
                    _viewModel.SelectedShifts.Add(shift);
                }
            }
        }

        // *** ОБРАБОТЧИКИ ДЛЯ ФИЛЬТРОВ ***

        private void DepartmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (DepartmentsPopup != null)
            {
                DepartmentsPopup.IsOpen = !DepartmentsPopup.IsOpen;
            }
        }

        private void PositionButton_Click(object sender, RoutedEventArgs e)
        {
            if (PositionsPopup != null)
            {
                PositionsPopup.IsOpen = !PositionsPopup.IsOpen;
            }
        }

        private void ShiftButton_Click(object sender, RoutedEventArgs e)
        {
            if (ShiftsPopup != null)
            {
                ShiftsPopup.IsOpen = !ShiftsPopup.IsOpen;
            }
        }

        private void DepartmentsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox != null && _viewModel != null)
            {
                // Обновляем список выбранных подразделений в ViewModel
                _viewModel.SelectedDepartments.Clear();
                foreach (string dept in listBox.SelectedItems.Cast<string>())
                {
                    _viewModel.SelectedDepartments.Add(dept);
                }

                // Обновляем список должностей для выбранных подразделений через ViewModel
                _viewModel.UpdateFilteredPositions();
                
                // Выбираем все должности по умолчанию - временно отключаем обработчик события
                if (_positionsListBox != null)
                {
                    // This runs after UpdateFilteredPositions, so SelectAll covers the freshly
                    // filtered positions. SelectedPositions is filled before UpdateShiftsUI runs,
                    // so the shift list is rebuilt from the new position selection.
                    _positionsListBox.SelectionChanged -= PositionsListBox_SelectionChanged;
                    _positionsListBox.SelectAll();
                    
                    // Обновляем список выбранных должностей в ViewModel
                    _viewModel.SelectedPositions.Clear();
                    foreach (string pos in _positionsListBox.SelectedItems.Cast<string>())
                    {
                        _viewModel.SelectedPositions.Add(pos);
                    }
                    
                    UpdateSelectedItemsText(_positionButton, _positionsListBox);
                    
                    // Возвращаем обработчик события на место
                    _positionsListBox.SelectionChanged += PositionsListBox_SelectionChanged;
                }
                
                // Обновляем список сменности
                UpdateShiftsUI();

                // Обновляем отображение выбранных элементов
                UpdateSelectedItemsText(_departmentButton, listBox);

                // Data is reloaded for the new filters before drawing. DrawVacationBoard alone
                // only redraws what is already loaded.
                _viewModel.LoadVacationData();
                DrawVacationBoard();
            }
        }

        private void PositionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox != null && _viewModel != null)
            {
                // Обновляем список выбранных должностей в ViewModel
                _viewModel.SelectedPositions.Clear();
                foreach (string pos in listBox.SelectedItems.Cast<string>())
                {
                    _viewModel.SelectedPositions.Add(pos);
                }
                
                // Обновляем список сменности для выбранных должностей
                UpdateShiftsUI();
                
                // Обновляем отображение выбранных элементов
                UpdateSelectedItemsText(_positionButton, listBox);
                
                _viewModel.LoadVacationData();
                DrawVacationBoard();
            }
        }
        
        // Метод для обновления списка сменности в UI
        private void UpdateShiftsUI()
        {
            // Like the department handler, this selects every shift and copies them with the
            // handler detached, so it does not trigger a reload of its own. The caller reloads
            // afterwards.
            if (_viewModel == null || _shiftsListBox == null) return;

            // Обновляем список доступных смен через ViewModel
            _viewModel.UpdateFilteredShifts();

            // Временно отключаем обработчик событий, чтобы избежать циклического обновления
            _shiftsListBox.SelectionChanged -= ShiftsListBox_SelectionChanged;

            // Выбираем все смены по умолчанию
            _shiftsListBox.SelectAll();

            // Обновляем список выбранных смен в ViewModel
            _viewModel.SelectedShifts.Clear();
            foreach (string shift in _shiftsListBox.SelectedItems.Cast<string>())
            {
                _viewModel.SelectedShifts.Add(shift);
            }

            // Обновляем отображение выбранных элементов
            UpdateSelectedItemsText(_shiftButton, _shiftsListBox);

            // Возвращаем обработчик событий
            _shiftsListBox.SelectionChanged += ShiftsListBox_SelectionChanged;
        }

        private void ShiftsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox != null && _viewModel != null)
            {
                // Обновляем отображение выбранных элементов
                UpdateSelectedItemsText(_shiftButton, listBox);

                // Обновляем список выбранных смен в ViewModel
                var selectedShifts = listBox.SelectedItems.Cast<string>().ToList();
                // The snapshot from ToList is taken before SelectedShifts is cleared.
                _viewModel.SelectedShifts.Clear();
                foreach (string shift in selectedShifts)
                {
                    _viewModel.SelectedShifts.Add(shift);
                }

                _viewModel.LoadVacationData();
                DrawVacationBoard();
            }
        }

        private void UpdateSelectedItemsText(Button button, ListBox listBox)
        {
            if (button == null || listBox == null) return;

            var selectedItems = listBox.SelectedItems;
            int totalItems = 0;
            if (listBox.ItemsSource != null)
            {
                // The total comes from ItemsSource. "Все" is shown when every item is selected. An
                // empty or missing ItemsSource with nothing selected shows "Ничего не выбрано".
                totalItems = listBox.ItemsSource.Cast<object>().Count();
            }

            if (selectedItems == null || selectedItems.Count == 0)
            {
                button.Content = "Ничего не выбрано";
            }
            else if (selectedItems.Count == totalItems)
            {
                button.Content = "Все";
            }
            else if (selectedItems.Count == 1)
            {
                // A null single item falls back to "Все".
                button.Content = selectedItems[0]?.ToString() ?? "Все";
            }
            else if (selectedItems.Count == 2)
            {
                button.Content = $"{selectedItems[0]}, {selectedItems[1]}";
            }
            else
            {
                // With 5 items selected, the first two are named and the rest are counted, giving
                // "A, B и еще 3".
                button.Content = $"{selectedItems[0]}, {selectedItems[1]} и еще {selectedItems.Count - 2}";
            }
        }
        
        // Общий метод для переключения Popup
        private void TogglePopup(Popup popup)
        {
            if (popup == null) return;
            popup.IsOpen = !popup.IsOpen;
        }
        
        // Методы обработки событий изменения размера
        
        private void VacationBoard_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Немедленное обновление при изменении размера
            UpdateAutoWidth();
        }
        
        // Метод для обновления данных при изменении фильтров
        internal void RefreshData()
        {
            try
            {
                Console.WriteLine("=== VacationBoard.RefreshData() ===");
                // Each list is reselected in full with its handler detached, so the ViewModel's
                // Selected* collections are not changed here. On load, InitializeDefaultSelection
                // fills them afterwards.
                if (_viewModel != null)
                {
                    _viewModel.RefreshData();

                    // Обновляем отображение выбранных элементов в списках фильтров
                    if (_departmentsListBox != null)
                    {
                        _departmentsListBox.SelectionChanged -= DepartmentsListBox_SelectionChanged;
                        _departmentsListBox.SelectAll();
                        _departmentsListBox.SelectionChanged += DepartmentsListBox_SelectionChanged;
                        UpdateSelectedItemsText(_departmentButton, _departmentsListBox);
                    }
                    if (_positionsListBox != null)
                    {
                        _positionsListBox.SelectionChanged -= PositionsListBox_SelectionChanged;
                        _positionsListBox.SelectAll();
                        _positionsListBox.SelectionChanged += PositionsListBox_SelectionChanged;
                        UpdateSelectedItemsText(_positionButton, _positionsListBox);
                    }
                    if (_shiftsListBox != null)
                    {
                        _shiftsListBox.SelectionChanged -= ShiftsListBox_SelectionChanged;
                        _shiftsListBox.SelectAll();
                        _shiftsListBox.SelectionChanged += ShiftsListBox_SelectionChanged;
                        UpdateSelectedItemsText(_shiftButton, _shiftsListBox);
                    }

                    UpdateAutoWidth();
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console, and the board keeps its previous
                // drawing.
                Console.WriteLine($"RefreshData error: {ex.Message}");
            }
        }
        
        // Мягкое обновление ширины без полного перерисовывания
        private void UpdateAutoWidth()
        {
            try
            {
                // Проверяем, что у нас есть все необходимые данные
                if (_viewModel == null)
                {
                    return;
                }
                
                if (_mainCanvas == null)
                {
                    return;
                }
                
                // DayWidth must be set before drawing, because every x position in
                // DrawVacationBoard reads it.
                AdjustDayWidth();
                DrawVacationBoard();
            }
            catch
            {
                // Игнорируем ошибки
            }
        }
        
        
        // Корректировка DayWidth для заполнения доступного пространства
        private void AdjustDayWidth()
        {
            if (_mainCanvas == null || _viewModel == null) return;
            
            // Example: ActualWidth 1500 gives a container of 1480. Minus 270 for the fixed columns
            // leaves 1210, and 1210 / 365 gives DayWidth 3.315, so the canvas fills exactly 1480.
            var containerWidth = ActualWidth - 20;
            var fixedWidth = NameColumnWidth + PositionColumnWidth;
            var availableForDays = containerWidth - fixedWidth;
            
            // Before the first layout ActualWidth is 0, the available width is negative, and
            // DayWidth keeps its previous value.
            if (availableForDays > 0)
            {
                // Проверяем, нужно ли уменьшать DayWidth для предотвращения выхода за границы
                if (DaysInYear * _viewModel.DayWidth > availableForDays)
                {
                    // Рассчитываем новый DayWidth, но не меньше 1
                    _viewModel.DayWidth = Math.Max(1, availableForDays / DaysInYear);
                }
                else
                {
                    // Растягиваем дни на всё доступное пространство
                    _viewModel.DayWidth = availableForDays / DaysInYear;
                }
            }
            
            // Устанавливаем ширину холста на точную ширину всех элементов (фиксированная + дни)
            var canvasWidth = fixedWidth + (DaysInYear * _viewModel.DayWidth);
            _mainCanvas.Width = canvasWidth;
            _viewModel.NotifySizePropertiesChanged(); // Уведомляем View об изменении вычисляемых свойств
        }
        
        // Рисуем все на холсте
        private void DrawVacationBoard()
        {
            try
            {
                // Проверяем, что у нас есть все необходимые данные
                if (_viewModel == null)
                {
                    return;
                }
                
                if (_mainCanvas == null)
                {
                    return;
                }
                
                // Очищаем холст
                _mainCanvas.Children.Clear();
                
                // Clearing the children also drops previews and outlines from the canvas. The
                // lookup lists are cleared together with them, so they never refer to elements
                // that are no longer drawn.
                _overlapRects.Clear();
                _vacationElements.Clear();
                _vacationControls.Clear();
                
                // Используем актуальный DayWidth для расчета ширины холста
                // Вычисляем необходимую ширину: фиксированная ширина + ширина дней
                var fixedWidthTotal = NameColumnWidth + PositionColumnWidth;
                var daysWidthTotal = DaysInYear * DayWidth; // Используем актуальный DayWidth
                var totalNeededWidth = fixedWidthTotal + daysWidthTotal;
                
                // Округляем ширину для предотвращения проблем с рендерингом
                totalNeededWidth = Math.Round(totalNeededWidth, 2);
                
                // Width is rounded to 2 decimals. It is set again here even after AdjustDayWidth,
                // because a redraw can come without a width adjustment.
                _mainCanvas.Width = totalNeededWidth;
                _mainCanvas.Height = _viewModel.TotalHeight;
                
                // Order sets stacking: headers, then grid, then names, statistics and vacation
                // cells on top. Previews and outlines added later draw over everything.
                DrawHeaders();
                DrawGrid();
                DrawVacations();
            }
            catch
            {
                // Игнорируем ошибки отрисовки
            }
        }

        // Рисуем заголовки
        private void DrawHeaders()
        {
            try
            {
                // Проверяем, что у нас есть все необходимые данные
                if (_viewModel == null)
                {
                    return;
                }
                
                if (_mainCanvas == null)
                {
                    return;
                }
                
                // Фон заголовка
                var headerBackground = new Rectangle
                {
                    Width = _mainCanvas.Width,
                    Height = _viewModel.HeaderHeight,
                    Fill = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
                    Stroke = Brushes.Black, // Граница
                    StrokeThickness = 1
                };
                Canvas.SetLeft(headerBackground, 0);
                Canvas.SetTop(headerBackground, 0);
                _mainCanvas.Children.Add(headerBackground);

                var nameText = new TextBlock
                {
                    Text = "Сотрудник",
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Yellow,
                    FontSize = 12
                };
                Canvas.SetLeft(nameText, 5);
                // A top of HeaderHeight / 2 - 6 centres text of FontSize 12 only roughly, using
                // half the font size as its height.
                Canvas.SetTop(nameText, _viewModel.HeaderHeight / 2 - 6);
                _mainCanvas.Children.Add(nameText);
                
                // Заголовок с должностями
                var positionText = new TextBlock
                {
                    Text = "Должность",
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Yellow,
                    FontSize = 12
                };
                Canvas.SetLeft(positionText, NameColumnWidth + 5);
                Canvas.SetTop(positionText, _viewModel.HeaderHeight / 2 - 6);
                _mainCanvas.Children.Add(positionText);
                

                // Заголовки месяцев
                string[]? monthNames = _viewModel.GetMonthNames();
                int[]? daysInMonths = _viewModel.GetDaysInMonths();
                // Without month data the method stops here, before the bottom header line is
                // drawn.
                if (monthNames == null || daysInMonths == null) return;
                
                double currentX = NameColumnWidth + PositionColumnWidth; // Начинаем с учетом фиксированных колонок
                
                for (int i = 0; i < monthNames.Length; i++)
                {
                    // Используем актуальный DayWidth для расчета ширины месяца
                    var monthWidth = daysInMonths[i] * DayWidth;
                    
                    var monthText = new TextBlock
                    {
                        Text = monthNames[i],
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.Yellow,
                        FontSize = 12,
                        TextAlignment = TextAlignment.Center
                    };
                    
                    // Измеряем текст перед добавлением на холст
                    monthText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    var textWidth = monthText.DesiredSize.Width;
                    var centeredX = currentX + (monthWidth - textWidth) / 2;
                    
                    // Проверяем, чтобы текст с учетом центрирования не выходил за пределы своей ячейки
                    var maxLeft = currentX + monthWidth - textWidth - 2; // Учитываем небольшой отступ
                    // A label wider than its month starts 2 px inside the month and runs past the
                    // month's right edge. Example: a 28-day month at DayWidth 1 is 28 px wide, so
                    // a 50 px label sits at currentX + 2. Normally it is centred: 102.8 px for the
                    // month and 40 px for the label gives an offset of 31.4.
                    centeredX = Math.Max(currentX + 2, Math.Min(centeredX, maxLeft));
                    
                    Canvas.SetLeft(monthText, centeredX);
                    // Центрируем текст по вертикали в заголовке
                    Canvas.SetTop(monthText, _viewModel.HeaderHeight / 2 - 6);
                    _mainCanvas.Children.Add(monthText);
                    
                    // Границы между месяцами (но не перед первым)
                    if (i > 0)
                    {
                        var monthBorder = new Line
                        {
                            X1 = currentX,
                            Y1 = 0,
                            X2 = currentX,
                            Y2 = _viewModel.HeaderHeight,
                            Stroke = Brushes.Black,
                            StrokeThickness = 1
                        };
                        _mainCanvas.Children.Add(monthBorder);
                    }
                    
                    currentX += monthWidth;
                }

                // Нижняя граница заголовка
                var headerBottomBorder = new Line
                {
                    X1 = 0,
                    Y1 = _viewModel.HeaderHeight,
                    X2 = _mainCanvas.Width,
                    Y2 = _viewModel.HeaderHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(headerBottomBorder);
            }
            catch
            {
                // Игнорируем ошибки
            }
        }

        // Рисуем сетку
        private void DrawGrid()
        {
            try
            {
                // Проверяем, что у нас есть все необходимые данные
                if (_viewModel == null)
                {
                    return;
                }
                
                if (_mainCanvas == null)
                {
                    return;
                }
                
                int[]? daysInMonths = _viewModel.GetDaysInMonths();
                if (daysInMonths == null)
                {
                    return;
                }
                
                // Получаем количество сотрудников
                int employeeCount = _viewModel.GetEmployeeNames()?.Length ?? 0;

                // Рассчитываем высоту таблицы
                var tableHeight = _viewModel.HeaderHeight + (employeeCount * _viewModel.RowHeight);
                // tableHeight ends at the last employee row, while totalHeight also includes the
                // statistics row. Lines that should stop before the statistics use tableHeight.
                var totalHeight = _viewModel.TotalHeight; // Используем общую высоту, включая высоту стат-строки
                var canvasWidth = _mainCanvas.Width;
                
                // Вертикальная разделительная линия после колонки имени (закрывает до стат-строки)
                var nameColumnBorder = new Line
                {
                    X1 = NameColumnWidth, Y1 = 0,
                    X2 = NameColumnWidth, Y2 = tableHeight, // Заканчиваем перед статистикой
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(nameColumnBorder);

                // Вертикальная разделительная линия после колонки должности (закрывает до стат-строки)
                var positionColumnBorder = new Line
                {
                    X1 = NameColumnWidth + PositionColumnWidth, Y1 = 0,
                    X2 = NameColumnWidth + PositionColumnWidth, Y2 = tableHeight, // Заканчиваем перед статистикой
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(positionColumnBorder);

                // Верхняя граница
                var topBorder = new Line
                {
                    X1 = 0, Y1 = 0,
                    X2 = canvasWidth, Y2 = 0,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(topBorder);
                
                // Нижняя граница
                var bottomBorder = new Line
                {
                    X1 = 0, Y1 = totalHeight,
                    X2 = canvasWidth, Y2 = totalHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(bottomBorder);
                
                // Левая граница
                var leftBorder = new Line
                {
                    X1 = 0, Y1 = 0,
                    X2 = 0, Y2 = totalHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(leftBorder);
                
                // Добавляем нижнюю часть для дополнительного пространства (светло-серый фон)
                var extraSpaceRect = new Rectangle
                {
                    Width = canvasWidth,
                    Height = _viewModel.StatsRowHeight,
                    Fill = new SolidColorBrush(Color.FromRgb(240, 240, 240)), // Светло-серый фон
                    Stroke = Brushes.Transparent,
                    StrokeThickness = 0
                };
                Canvas.SetLeft(extraSpaceRect, 0);
                Canvas.SetTop(extraSpaceRect, tableHeight); // Начинается с места после всех данных
                _mainCanvas.Children.Add(extraSpaceRect);
                
                // Правая граница
                var rightBorder = new Line
                {
                    X1 = canvasWidth, Y1 = 0,
                    X2 = canvasWidth, Y2 = totalHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(rightBorder);

                // Вертикальные разделительные линии в начале каждого месяца
                double currentMonthX = NameColumnWidth + PositionColumnWidth; // Начинаем с учетом фиксированных колонок
                
                // Сначала добавляем линии между месяцами
                for (int month = 0; month < daysInMonths.Length; month++)
                {
                    // Вертикальная линия в начале месяца
                    var monthStartLine = new Line
                    {
                        X1 = currentMonthX, Y1 = 0,
                        X2 = currentMonthX, Y2 = totalHeight, // Включаем статистическую строку
                        Stroke = new SolidColorBrush(Color.FromArgb(150, 100, 100, 100)), // Полупрозрачная серая граница
                        StrokeThickness = 0.7 // Делаем линии между ячейками тоньше
                    };
                    _mainCanvas.Children.Add(monthStartLine);

                    currentMonthX += daysInMonths[month] * DayWidth;
                }
                
                // Добавляем границы между месяцами в статистической строке
                currentMonthX = NameColumnWidth + PositionColumnWidth; // Сброс для границ
                // The last month is skipped because its right edge is the canvas right border
                // drawn above.
                for (int month = 0; month < daysInMonths.Length - 1; month++) // Но не для последнего месяца
                {
                    currentMonthX += daysInMonths[month] * DayWidth;
                    
                    // Тонкая вертикальная линия границы месяца
                    var monthBorder = new Line
                    {
                        X1 = currentMonthX, Y1 = tableHeight,
                        X2 = currentMonthX, Y2 = totalHeight, // Включаем статистическую строку
                        Stroke = Brushes.Black,
                        StrokeThickness = 1 // Тонкие границы между месяцами
                    };
                    _mainCanvas.Children.Add(monthBorder);
                }
                
                // Линия после фиксированных колонок в статистической строке
                var fixedColumnsBorder = new Line
                {
                    X1 = NameColumnWidth + PositionColumnWidth, Y1 = tableHeight,
                    X2 = NameColumnWidth + PositionColumnWidth, Y2 = totalHeight, // Включаем статистическую строку
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(fixedColumnsBorder);
                // Горизонтальные линии между строками сотрудников
                for (int emp = 0; emp <= employeeCount; emp++)
                {
                    // This draws employeeCount + 1 lines, the top of the first row through the
                    // bottom of the last row. With no employees it draws one line under the
                    // header.
                    var horizontalLine = new Line
                    {
                        X1 = 0, Y1 = _viewModel.HeaderHeight + emp * _viewModel.RowHeight,
                        X2 = canvasWidth, Y2 = _viewModel.HeaderHeight + emp * _viewModel.RowHeight,
                        Stroke = new SolidColorBrush(Color.FromArgb(120, 120, 120, 120)), // Серая полупрозрачная линия
                        StrokeThickness = 0.6 // Делаем линии между ячейками тоньше
                    };
                    _mainCanvas.Children.Add(horizontalLine);
                }
                
                // Линия отсечения между таблицей и статистикой
                var lineSeparator = new Line
                {
                    X1 = 0, Y1 = tableHeight,
                    X2 = canvasWidth, Y2 = tableHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 2
                };
                // This 2 px line marks where the employee rows end and the statistics row begins.
                _mainCanvas.Children.Add(lineSeparator);
                
                // Нижняя граница всего холста
                var finalBottomBorder = new Line
                {
                    X1 = 0, Y1 = totalHeight,
                    X2 = canvasWidth, Y2 = totalHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(finalBottomBorder);
            }
            catch
            {
                // Игнорируем ошибки отрисовки сетки
            }
        }
        
        
        // Рисуем отпуск сотрудника НА УРОВНЕ его строки и СТРОГО В РАМКАХ КОЛОНКИ
        private void DrawVacations()
        {
            try
            {
                // Проверяем, что у нас есть все необходимые данные
                if (_viewModel?.VacationVisuals == null)
                {
                    return;
                }
                
                if (_mainCanvas == null)
                {
                    return;
                }
                
                // Добавляем имена и должности сотрудников
                DrawEmployeeNamesAndPositions();
                
                // Добавляем строку статистики
                DrawStatisticsRow();
                
                // Рассчитываем количество отсутствующих сотрудников для каждого дня
                var yearStart = new DateTime(_viewModel.Year, 1, 1);
                // Counts are computed once per draw for all vacations and shared by every cell's
                // colour.
                int[] dailyVacationCount = CalculateDailyVacationCount();
                
                // Отрисовка отпусков(прямоугольников)
                foreach (var vacation in _viewModel.VacationVisuals)
                {
                    if (vacation != null)
                    {
                        // Vacations of employees not in the current rows return a negative index
                        // and are not drawn.
                        int employeeIndex = _viewModel.GetEmployeeIndexById(vacation.EmployeeId);
                        if (employeeIndex >= 0)
                        {
                            // Indices are clamped to the visible year, so a vacation crossing
                            // January 1 or December 31 is drawn only inside the year. One lying
                            // wholly outside the year gives startDay > endDay and draws no day
                            // cells.
                            int startDay = Math.Max(0, (vacation.StartDate - yearStart).Days);
                            int endDay = Math.Min(DaysInYear - 1, (vacation.EndDate - yearStart).Days);
                            
                            DrawSingleVacation(vacation, employeeIndex, startDay, endDay, dailyVacationCount);
                        }
                    }
                }
            }
            catch
            {
                // Игнорируем ошибки отрисовки отпусков
            }
        }
        
        // Рисуем имена сотрудников и их должности в колонках таблицы
        private void DrawEmployeeNamesAndPositions()
        {
            try
            {
                var employeeNames = _viewModel.GetEmployeeNames();
                var positions = _viewModel.GetEmployeePositions();

                if (employeeNames == null || employeeNames.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < employeeNames.Length; i++)
                {
                    // Рисуем имя в первой колонке (с увеличенными отступами)
                    var nameBorder = new Border
                    {
                        Width = NameColumnWidth - 10, // Ограничиваем ширину с учетом отступов
                        Height = _viewModel.RowHeight,
                        Child = new TextBlock
                        {
                            Text = employeeNames[i],
                            FontWeight = FontWeights.Normal,
                            Foreground = Brushes.Black,
                            FontSize = 14,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        },
                        Padding = new Thickness(5, 0, 0, 0) // Отступ слева, чтобы не прижимало к краю
                    };
                    Canvas.SetLeft(nameBorder, 0);
                    Canvas.SetTop(nameBorder, _viewModel.HeaderHeight + i * _viewModel.RowHeight);
                    _mainCanvas.Children.Add(nameBorder);

                    // Рисуем должность во второй колонке (с увеличенными отступами)
                    if (i < positions.Length)
                    {
                        var positionBorder = new Border
                        {
                            Width = PositionColumnWidth - 10, // Ограничиваем ширину с учетом отступов
                            Height = _viewModel.RowHeight,
                            Child = new TextBlock
                            {
                                Text = positions[i],
                                FontWeight = FontWeights.Normal,
                                Foreground = Brushes.Black,
                                FontSize = 14,
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            Padding = new Thickness(5, 0, 0, 0) // Отступ слева, чтобы не прижимало к краю
                        };
                        Canvas.SetLeft(positionBorder, NameColumnWidth);
                        Canvas.SetTop(positionBorder, _viewModel.HeaderHeight + i * _viewModel.RowHeight);
                        _mainCanvas.Children.Add(positionBorder);
                    }
                }
            }
            catch
            {
                // Игнорируем ошибки отрисовки имен и должностей
            }
        }
        
        // Рисуем строку статистики процента отпусков по месяцам
        private void DrawStatisticsRow()
        {
            try
            {
                // Рассчитываем позицию строки статистики (после всех сотрудников)
                var employeeNames = _viewModel.GetEmployeeNames();
                // The statistics row starts right after the last employee row, and a null name
                // list counts as zero rows.
                double statsY = _viewModel.HeaderHeight + ((employeeNames?.Length ?? 0) * _viewModel.RowHeight);
                double statsHeight = _viewModel.StatsRowHeight;
                
                // Общая сумма ширин колонок имени и должности
                int nameAndPositionWidth = NameColumnWidth + PositionColumnWidth;

                // 1. Левая ячейка "Процент отпусков\nКоличество человек"
                var statsLabel = new TextBlock
                {
                    // Обе строки одинакового размера шрифта, чтобы не перекрывались
                    Text = $"Процент отпусков\nКоличество человек",
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.DarkGreen,
                    FontSize = 12, // одинаковый для обеих строк!
                    TextAlignment = TextAlignment.Left
                };
                var statsLabelBorder = new Border
                {
                    Width = nameAndPositionWidth,
                    Height = statsHeight,
                    Background = Brushes.Transparent,
                    Child = statsLabel,
                    Padding = new Thickness(10, 0, 0, 0) // Больше отступа слева
                };
                Canvas.SetLeft(statsLabelBorder, 0);
                Canvas.SetTop(statsLabelBorder, statsY);
                _mainCanvas.Children.Add(statsLabelBorder);

                // Вертикальная линия слева у этой ячейки
                var statsLabelBorderLine = new Line
                {
                    X1 = 0, Y1 = statsY,
                    X2 = 0, Y2 = statsY + statsHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(statsLabelBorderLine);

                // 2. Рисуем ячейки для каждого месяца
                int[]? monthDays = _viewModel.GetDaysInMonths();
                if (monthDays != null)
                {
                    double currentX = NameColumnWidth + PositionColumnWidth; // Начинаем после фиксированных колонок
                
                    // month is 1-based for GetMonthlyStats and GetAllowedPercentageForMonth, and
                    // monthDays is indexed with month - 1.
                    for (int month = 1; month <= monthDays.Length; month++)
                    {
                        var monthStats = _viewModel.GetMonthlyStats(month);
                        var monthWidth = monthDays[month - 1] * DayWidth;
                        // The limit is exceeded only when the percentage is strictly greater, so
                        // equal to the limit stays blue.
                        var allowedPercentage = _viewModel.GetAllowedPercentageForMonth(month);
                        
                        // Проверяем, не превышает ли статистика лимит
                        bool exceedsLimit = monthStats.percentage > allowedPercentage;
                        
                        // Создаем TextBlock для процента и количества
                        var percentageText = new TextBlock
                        {
                            Text = $"{monthStats.percentage}% / {allowedPercentage}%",
                            FontWeight = FontWeights.Normal,
                            Foreground = exceedsLimit ? Brushes.Red : Brushes.DarkBlue,
                            FontSize = 12,
                            TextAlignment = TextAlignment.Center
                        };
                        
                        var countText = new TextBlock
                        {
                            Text = $"{monthStats.count} / {_viewModel.GetEmployeeNames().Length}",
                            FontWeight = FontWeights.Normal,
                            Foreground = exceedsLimit ? Brushes.Red : Brushes.DarkBlue,
                            FontSize = 12,
                            TextAlignment = TextAlignment.Center
                        };
                        
                        // Объединяем процент и количество
                        var statsPanel = new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = { percentageText, countText }
                        };
                        
                        var statsBorder = new Border
                        {
                            Width = monthWidth,
                            Height = statsHeight,
                            Background = Brushes.Transparent,
                            Child = statsPanel
                        };
                        
                        Canvas.SetLeft(statsBorder, currentX);
                        Canvas.SetTop(statsBorder, statsY);
                        _mainCanvas.Children.Add(statsBorder);
                        
                        // Добавляем вертикальные линии разделения месяцев
                        var monthBorder = new Line
                        {
                            X1 = currentX + monthWidth, Y1 = statsY,
                            X2 = currentX + monthWidth, Y2 = statsY + statsHeight,
                            Stroke = Brushes.Black,
                            StrokeThickness = 1
                        };
                        _mainCanvas.Children.Add(monthBorder);
                        
                        currentX += monthWidth;
                    }
                    
                    // Линия после последнего месяца (правая граница таблицы)
                    var statsRightBorder = new Line
                    {
                        X1 = _mainCanvas.Width, Y1 = statsY,
                        X2 = _mainCanvas.Width, Y2 = statsY + statsHeight,
                        Stroke = Brushes.Black,
                        StrokeThickness = 1
                    };
                    _mainCanvas.Children.Add(statsRightBorder);
                }
                
                // Добавляем горизонтальные линии для статистической строки
                var statsTopBorder = new Line
                {
                    X1 = 0, Y1 = statsY,
                    X2 = _mainCanvas.Width, Y2 = statsY,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(statsTopBorder);
                
                var statsBottomBorder = new Line
                {
                    X1 = 0, Y1 = statsY + statsHeight,
                    X2 = _mainCanvas.Width, Y2 = statsY + statsHeight,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                _mainCanvas.Children.Add(statsBottomBorder);
            }
            catch
            {
                // Игнорируем ошибки отрисовки строки статистики
            }
        }
        
        // Рисуем отдельный отпуск сотрудника по дням
        private void DrawSingleVacation(VacationVisual vacation, int employeeIndex, int startDay, int endDay, int[] dailyVacationCount)
        {
            try
            {
                if (vacation == null || _viewModel == null || _mainCanvas == null) return;
                
                // Создаем список для хранения элементов данного отпуска
                var vacationControls = new List<UIElement>();

                // Day cells start 1 px below the row line and are RowHeight - 1 tall, so the
                // horizontal grid line stays visible between rows.
                var employeeY = _viewModel.HeaderHeight + (employeeIndex * _viewModel.RowHeight + 1); // +1 для отступа сверху

                // Проверяем, является ли отпуск составным (имеет части: основной + дополнительный, дорога или только дополнительный отпуск)
                bool isCompositeVacation = false;
                // Composite status is looked up once per vacation. If the vacation is not found,
                // it is treated as regular.
                var currentVacationModel = _viewModel?.GetVacationById(vacation.VacationId);
                if (currentVacationModel != null)
                {
                    isCompositeVacation = _viewModel.IsCompositeVacation(currentVacationModel);
                }

                // Создаем отпуска как прямоугольники
                for (int day = startDay; day <= endDay; day++)
                {
                    var dayX = NameColumnWidth + PositionColumnWidth + (day * DayWidth);
                    // With a fractional DayWidth such as 3.315, each day cell overlaps its
                    // neighbour by 0.5 px, so no seam shows between the separate Rectangles. Only
                    // the cell reaching past the canvas edge is cut back.
                    var cellWidth = DayWidth + 0.5; // Увеличиваем ширину прямоугольника для заливки промежутков
                    
                    // Проверяем, чтобы прямоугольник не выходил за границы холста
                    if (dayX + cellWidth > _mainCanvas.Width)
                    {
                        // Вычисляем новую ширину, чтобы прямоугольник поместился
                        cellWidth = _mainCanvas.Width - dayX;
                    }
                    
                    // Проверяем, чтобы ширина была положительной
                    if (cellWidth <= 0) continue;
                    
                    // Цвет в зависимости от дня
                    var color = GetDayColor(day, dailyVacationCount); // Передаем массив перегрузок

                    // The VacationVisual in Tag is how the mouse handlers find which vacation a
                    // cell belongs to.
                    var rect = new Rectangle
                    {
                        Width = cellWidth, // Используем скорректированную ширину
                        Height = _viewModel.RowHeight - 1,
                        Fill = new SolidColorBrush(color),
                        Tag = vacation,
                        ToolTip = $"{vacation.EmployeeName}\n{vacation.StartDate:dd.MM} - {vacation.EndDate:dd.MM}\nДней: {vacation.Duration}{(isCompositeVacation ? "\n🔒 Составной отпуск\n(можно перемещать, нельзя изменять размер)" : "")}"
                    };
                    
                    // Для составных отпусков затемняем заливку для визуального различия
                    if (isCompositeVacation)
                    {
                        // Меняем цвет на немного другой для составных отпусков
                        var compositeColor = Color.FromArgb(255, (byte)(color.R * 0.8), (byte)(color.G * 0.8), (byte)(color.B * 0.8));
                        // The composite shade scales each channel by 0.8 and truncates it in the
                        // byte cast. The green #017439 becomes R 0, G 92, B 45. Red cells are
                        // darkened the same way, so composite vacations can still show overlaps.
                        rect.Fill = new SolidColorBrush(compositeColor);
                    }
                    
                    Canvas.SetLeft(rect, dayX);
                    Canvas.SetTop(rect, employeeY); // Размещаем на уровне строки сотрудника
                    
                    // ДОБАВЛЯЕМ ОБРАБОТЧИКИ СОБЫТИЙ ДЛЯ ДВИГАНИЯ И ИЗМЕНЕНИЯ РАЗМЕРА
                    rect.MouseLeftButtonDown += VacationRect_MouseLeftButtonDown;
                    // Handlers are attached to every new cell on each draw. Old cells are dropped
                    // with Children.Clear and are not reused.
                    rect.MouseLeftButtonUp += VacationRect_MouseLeftButtonUp;
                    rect.MouseMove += VacationRect_MouseMove;
                    rect.MouseEnter += VacationRect_MouseEnter;
                    rect.MouseLeave += VacationRect_MouseLeave;
                    
                    _mainCanvas.Children.Add(rect);
                    _vacationElements.Add(rect); // Добавляем в список для очистки
                    vacationControls.Add(rect);
                }

                // ** ДОБАВЛЯЕМ ДЕТАЛИ ОТПУСКА В СЛОВАРЬ ** (до текста: текст добавляется в этот же список)
                _vacationControls[vacation] = vacationControls;

                // Создаем текст с датами отпуска
                CreateVacationText(vacation, startDay, endDay, employeeIndex);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DrawSingleVacation error: {ex.Message}");
            }
        }

        // Получаем цвет для конкретного дня отпуска
        private Color GetDayColor(int day, int[] dailyVacationCount)
        {
            // day is an index from 0 to DaysInYear - 1 into dailyVacationCount. The month for the
            // percentage limit is derived from that index and Year, so the limit can differ from
            // cell to cell within one vacation.
            try
            {
                var date = new DateTime(_viewModel.Year, 1, 1).AddDays(day);
                int month = date.Month;
        
                // Получаем процент отсутствующих в данный месяц
                var monthlyStats = _viewModel.GetMonthlyStats(month);
        
                // Получаем разрешенный процент для месяца
                int allowedPercentage = _viewModel.GetAllowedPercentageForMonth(month);
        
                // Рассчитываем допустимое количество отсутствующих для разрешенного процента
                int maxAllowedAbsent = (int)Math.Floor(_viewModel.GetEmployeeNames().Length * allowedPercentage / 100.0);
        
                // Проверяем правила окраски
                bool hasOverlap = dailyVacationCount[day] > 1; // Есть пересечение
                // maxAllowedAbsent is floored. Example: 23 employees at 20% gives 4.6, floored to
                // 4, so a day turns red only with 5 or more vacations. With 3 employees at 20% the
                // limit is 0, and any day with 2 or more vacations is red. A day with a single
                // vacation is never red, because hasOverlap needs more than one.
                bool exceedsLimit = dailyVacationCount[day] > maxAllowedAbsent; // Процент отсутствующих превышен
        
                // Логика окраски
                if (hasOverlap && exceedsLimit)
                {
                    // Дни, где одновременно присутствуют оба условия выделения → #e00000 (красный)
                    return (Color)ColorConverter.ConvertFromString("#e00000");
                }
                else
                {
                    // Все остальные дни → #017439 (зелёный)
                    return (Color)ColorConverter.ConvertFromString("#017439");
                }
            }
            catch
            {
                // Any failure, such as an index outside dailyVacationCount, paints the cell plain
                // green instead of aborting the row.
                return Colors.Green;
            }
        }

        // Создаем текст с датами отпуска
        private void CreateVacationText(VacationVisual vacation, int startDay, int endDay, int employeeIndex)
        {
            try
            {
                // The label is rebuilt from the clamped indices. A vacation starting on 28
                // December of the previous year is therefore labelled from 01.01, while the
                // tooltip shows its real dates.
                var yearStart = new DateTime(_viewModel.Year, 1, 1);
                var startDate = yearStart.AddDays(startDay);
                var endDate = yearStart.AddDays(endDay);
                
                // Получаем информацию о праздничных днях
                var holidayInfo = _viewModel.GetHolidayInfoInVacation(startDate, endDate);
                
                var startText = $"{startDate:dd.MM} - {endDate:dd.MM}"; // Основной текст даты отпуска
                
                // Позиция текста - начало отпуска, ширина - весь отпуск
                var textX = NameColumnWidth + PositionColumnWidth + (startDay * DayWidth);
                // Width covers both end days. Example: days 10 to 14 at DayWidth 3 gives 15 px. It
                // is at least 1 px.
                var textWidth = Math.Max(1, (endDay - startDay + 1) * DayWidth);
                
                // Проверяем, чтобы текст не выходил за границы холста
                if (textX + textWidth > _mainCanvas.Width)
                {
                    textWidth = _mainCanvas.Width - textX;
                }
                
                var textY = _viewModel.HeaderHeight + (employeeIndex * _viewModel.RowHeight + 1);

                // Создаем текстовый блок для диапазона дат (без информации о длительности)
                var dateRangeText = new TextBlock
                {
                    Text = startText,
                    FontSize = 8, // Уменьшенный шрифт для лучшей видимости внутри прямоугольника
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold
                };
                // The text and its container are not hit-testable, so presses over the label reach
                // the day Rectangle underneath, which is what carries the handlers.
                dateRangeText.Tag = vacation; // Также помечаем текст
                // Делаем текст не перехватывать события, чтобы клики проходили к Rectangle
                dateRangeText.IsHitTestVisible = false;
                
                dateRangeText.TextAlignment = TextAlignment.Center; // Центрируем текст
                dateRangeText.VerticalAlignment = VerticalAlignment.Center; // Вертикальное выравнивание по центру

                // Создаем обертывающий контейнер для точного позиционирования текста внутри отпуска
                var textContainer = new Border
                {
                    Width = textWidth,
                    Height = _viewModel.RowHeight - 4, // Немного меньше высоты, чтобы текст не перекрывал границы
                    Background = Brushes.Transparent, // Фон прозрачный
                    Tag = vacation, // Для идентификации отпуска
                    Child = dateRangeText,
                    VerticalAlignment = VerticalAlignment.Center // Выравнивание по вертикали в пределах строки
                };
                // Делаем контейнер без реакции на клики (прозрачный для событий мыши)
                textContainer.IsHitTestVisible = false;
                Canvas.SetLeft(textContainer, textX);
                Canvas.SetTop(textContainer, textY);
                _mainCanvas.Children.Add(textContainer);
                _vacationElements.Add(textContainer); // Добавляем в список для очистки
            
                // ** ДОБАВЛЯЕМ ТЕКСТЫ В СЛОВАРЬ **
                if (_vacationControls.ContainsKey(vacation))
                {
                    // Appended only when the key exists. That is why DrawSingleVacation stores the
                    // list before calling this method.
                    _vacationControls[vacation].Add(textContainer);
                }
            }
            catch
            {
                // Игнорируем ошибки создания текста
            }
        }
        
        // *** ВСЕ СОБЫТИЯ ДЛЯ ДВИГАНИЯ И ИЗМЕНЕНИЯ РАЗМЕРА ОТПУСКОВ ***
        
        private void MainCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Закрываем все открытые попапы при клике вне отпуска
            CloseAllPopups();

            // Останавливаем любое активное перетаскивание или изменение размера
            if (_draggedVacation != null || _resizedVacation != null)
            {
                // This runs only for presses that no vacation rectangle handled, or for a press
                // that arrives while a drag or resize is still active. In that case both states
                // are cleared and the redraw restores the elements hidden when the action began.
                ResetDragState();
                ResetResizeState();

                // Перерисовываем доску обратно в исходное состояние
                DrawVacationBoard();
            }
        }
        
        private void MainCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // Убираем подсветку при уходе курсора с области холста
            if (_hoveredVacation != null)
            {
                // Cleanup happens only when a vacation was hovered. It removes every outline and
                // cancels a drag, but it does not touch a resize.
                _hoveredVacation = null;
                Cursor = Cursors.Arrow;
                
                // Удаляем все визуальные эффекты подсветки у всех отпусков
                foreach (var vacation in _viewModel.VacationVisuals)
                {
                    UnhighlightVacation(vacation);
                }
                
                // Скрываем подсказку при уходе с холста
                HideHoverToolTip();

                // Если было активное перетаскивание, отменяем его
                if (_isDragging)
                {
                    _isDragging = false;
                    _draggedVacation = null;
                    RemoveDragPreview();
                    _viewModel?.HideDragPopup();
                }
            }
        }
        
        private void MainCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            var currentPoint = e.GetPosition(_mainCanvas);
            
            // Перетаскивание отпуска
            if (_isDragging)
            {
                Cursor = Cursors.SizeAll; // Курсор для перетаскивания
                HandleDragMove(e);
            }
            // Изменение размера отпуска
            else if (_isResizing)
            {
                Cursor = Cursors.SizeWE; // Курсор для изменения размера
                HandleResizeMove(e);
            }
            else
            {
                // When idle, every canvas move resets the cursor to the arrow.
                Cursor = Cursors.Arrow;
            }
        }
        
        // Завершение действия - гарантируем освобождение мыши
        private void MainCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Завершение перетаскивания в любом случае
            if (_isDragging)
            {
                // Finish* resets the state, so whichever of this handler and the rectangle's
                // button-up runs first does the work, and the other finds nothing active. Capture
                // is released in every case.
                FinishDrag();
            }
            else if (_isResizing)
            {
                FinishResize();
            }
            
            // Освобождаем захват мыши обязательно
            _mainCanvas.ReleaseMouseCapture();
        }
        
        private void VacationRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Закрываем все открытые попапы при взаимодействии с отпуском
            CloseAllPopups();

            // Only day cells match here. Outlines carry a string Tag and the text is not
            // hit-testable.
            if (sender is Rectangle rect && rect.Tag is VacationVisual vacation)
            {
                var point = e.GetPosition(_mainCanvas);
                
                // Проверяем, является ли отпуск составным
                var selectedVacation = _viewModel?.GetVacationById(vacation.VacationId);
                // Composite vacations always drag, wherever they are pressed.
                if (selectedVacation != null && _viewModel.IsCompositeVacation(selectedVacation))
                {
                    // Для составного отпуска разрешаем только перемещение, но не изменение размера
                    StartDrag(vacation, point);
                    Cursor = Cursors.SizeAll;
                }
                else
                {
                    // Определяем, кликнули ли мы на край отпуска (для изменения размера) или в центр (для перемещения)
                    string? resizeEdge = GetResizeEdge(vacation, point);
                    
                    if (resizeEdge != null)
                    {
                        // Начинаем изменение размера
                        StartResize(vacation, resizeEdge, point);
                        Cursor = Cursors.SizeWE; // Курсор для изменения размера
                    }
                    else
                    {
                        // Начинаем перетаскивание
                        StartDrag(vacation, point);
                        Cursor = Cursors.SizeAll; // Курсор для перетаскивания
                    }
                }
                
                // Захватываем мышь на холсте (не на элементе)
                _mainCanvas.CaptureMouse();
                // The mouse is captured on the canvas, not on the rectangle, because StartDrag and
                // StartResize remove the clicked rectangle from the canvas. Move and up events
                // must keep reaching the canvas. Marking the event handled stops MouseDown from
                // bubbling to MainCanvas_MouseDown, which would reset the drag or resize that has
                // just started.
                e.Handled = true;
            }
        }
        
        private void VacationRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // При отпускании клавиши завершаем любое активное действие
            if (_isDragging)
            {
                FinishDrag();
            }
            else if (_isResizing)
            {
                FinishResize();
            }
            
            // Освобождаем захват мыши обязательно
            _mainCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }
        
        private void VacationRect_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender is Rectangle rect && rect.Tag is VacationVisual vacation)
            {
                var point = e.GetPosition(_mainCanvas);
                
                // Обновляем курсор в зависимости от положения мыши
                UpdateVacationCursor(vacation, point);
            }
        }
        
        private void VacationRect_MouseEnter(object sender, MouseEventArgs e)
        {
            // Не обновляем подсветку, если уже идет перетаскивание или изменение размера
            if (_isDragging || _isResizing) return;
            
            if (sender is Rectangle rect && rect.Tag is VacationVisual vacation)
            {
                // Hover is ignored during drag and resize, so _hoveredVacation keeps the vacation
                // from before the press.
                _hoveredVacation = vacation; // Сохраняем текущий отпуск под курсором
                
                Cursor = Cursors.SizeAll; // Курсор при наведении
                
                // Делаем отпуск более заметным при наведении
                HighlightVacation(vacation);
                
                // Отображаем подсказку при наведении
                ShowHoverToolTip(rect, vacation, e.GetPosition(_mainCanvas));
            }
        }
        
        private void VacationRect_MouseLeave(object sender, MouseEventArgs e)
        {
            // Each day of a vacation is its own Rectangle, so moving along one vacation raises
            // Leave and then Enter on the next cell. The tooltip check below is queued at
            // Background priority, so it runs after that Enter has set _hoveredVacation again, and
            // the tooltip is not hidden and reshown on every cell.
            if (sender is Rectangle rect && rect.Tag is VacationVisual vacation)
            {
                _hoveredVacation = null; // Убираем ссылку на отпуск при уходе курсора
                
                Cursor = Cursors.Arrow; // Возвращаем обычный курсор
                
                // Убираем подсветку отпуска при уходе курсора
                UnhighlightVacation(vacation);

                // Используем Dispatcher для проверки через небольшую задержку,
                // чтобы убедиться, что нет других элементов под курсором
                Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                {
                    // Проверяем, не был ли установлен новый отпуск под курсором
                    if (_hoveredVacation == null)
                    {
                        // Скрываем подсказку только если курсор действительно ушел
                        HideHoverToolTip();
                    }
                }, DispatcherPriority.Background);
            }
        }
        
        /// <summary>
        /// Original indices are taken unclamped from January 1 of Year, so they can be negative or
        /// at least DaysInYear for vacations crossing the year boundary. The original is removed
        /// from the canvas before the preview is added, and only a redraw brings it back.
        /// </summary>
        private void StartDrag(VacationVisual vacation, Point startPoint)
        {
            _draggedVacation = vacation;
            _dragStartPoint = startPoint;
            _lastDragPoint = startPoint; // Инициализируем последнюю точку
            _isDragging = true;
            
            // Получаем оригинальные дни отпуска
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            _originalStartDay = (vacation.StartDate - yearStart).Days;
            _originalEndDay = (vacation.EndDate - yearStart).Days;
            
            // Скрываем оригинальный отпуск
            HideVacationElements(vacation);
            
            // Создаем превью для перетаскивания
            CreateDragPreview(vacation);
            
            // The popup duration comes from the unclamped stored dates, so it also counts days
            // outside the visible year.
            var startDate = yearStart.AddDays(_originalStartDay);
            var endDate = yearStart.AddDays(_originalEndDay);
            var originalVacationInfo = _viewModel.GetHolidayInfoInVacation(startDate, endDate);
            _viewModel?.ShowDragPopup($"Сотрудник: {vacation.EmployeeName}\n" +
                                   $"Должность: {vacation.Position}\n" +
                                $"Перемещение отпуска\n" +
                                $"Было: {startDate:dd.MM} - {endDate:dd.MM}\n" +
                                $"Длительность: {originalVacationInfo.payableDays}д + {originalVacationInfo.holidayDays}п");
        }
        
        private void HandleDragMove(MouseEventArgs e)
        {
            if (_draggedVacation == null) return;
            
            // deltaDays turns the pixel offset into whole days with Math.Round, which rounds
            // halves to even. At DayWidth 3, a 7.4 px move is 2.47 and gives 2 days, 7.5 px is 2.5
            // and gives 2, and 10.5 px is 3.5 and gives 4.
            var currentPoint = e.GetPosition(_mainCanvas);
            _lastDragPoint = currentPoint; // Обновляем последнюю точку
            
            // Рассчитываем новое смещение
            var deltaDays = (int)Math.Round((currentPoint.X - _dragStartPoint.X) / DayWidth);
            
            // Получаем оригинальные даты отпуска
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            var originalStartDate = yearStart.AddDays(_originalStartDay);
            var originalEndDate = yearStart.AddDays(_originalEndDay);
            DateTime newStartDate;
            DateTime newEndDate;
            
            // Определяем, является ли отпуск составным — другая логика применения смещения
            bool isComposite = false;
            var selectedVacation = _viewModel?.GetVacationById(_draggedVacation.VacationId);
            if (selectedVacation != null)
            {
                isComposite = _viewModel.IsCompositeVacation(selectedVacation);
            }
            
            // A composite vacation moves as one fixed calendar block: both ends get the same
            // deltaDays and its length in calendar days is kept. No year bound is applied here,
            // unlike the regular branch, which keeps the payable-day count instead.
            if (isComposite)
            {
                // ДЛЯ СОСТАВНЫХ ОТПУСКОВ: перемещаем весь интервал целиком, не теряя дни дополнительного/дороги
                newStartDate = originalStartDate.AddDays(deltaDays);
                newEndDate = originalEndDate.AddDays(deltaDays);
            }
            else
            {
                // ДЛЯ ОБЫЧНЫХ ОТПУСКОВ: расчет по payableDaysCount
                var (payableDaysCount, holidayDaysCount, totalCalendarDays) =
                    _viewModel.GetHolidayInfoInVacation(originalStartDate, originalEndDate);
                    
                // Не раньше начала года; начало в прошлом году — не раньше прежнего
                newStartDate = yearStart.AddDays(Math.Max(Math.Min(0, _originalStartDay), _originalStartDay + deltaDays));
                // The start set just above moves by deltaDays, bounded below by Math.Min(0,
                // _originalStartDay). A start inside the year therefore stops at January 1, and a
                // start already in the previous year cannot move further back. For example,
                // original 10 with delta -15 gives Max(0, -5) = 0; original -3 with delta -2 gives
                // Max(-3, -5) = -3; original -3 with delta +5 gives 2. The end is then rebuilt
                // from the original payable-day count, so the calendar span can grow or shrink as
                // the start passes over holidays.
                newEndDate = _viewModel.CalculateVacationEndDate(newStartDate, payableDaysCount);
            }

            // Индексы новых дат от начала года
            int newStartDay = (newStartDate - yearStart).Days;
            int newEndDay = (newEndDate - yearStart).Days;

            // ВАЛИДАЦИЯ В РЕАЛЬНОМ ВРЕМЕНИ
            var validation = _viewModel?.ValidateVacationChanges(_draggedVacation.EmployeeId, _draggedVacation.VacationId,
                                                               newStartDate, newEndDate, _viewModel.Year) ?? (false, "Ошибка валидации");
            // When _viewModel is missing, the fallback tuple marks the move as invalid.
            bool isValid = validation.IsValid;

            // Меняем цвет фона превью-элемента
            if (_dragPreviewRect != null)
            {
                // Alpha 180 lets the grid show through. Blue means valid and red means invalid.
                _dragPreviewRect.Background = new SolidColorBrush(isValid ? Color.FromArgb(180, 100, 180, 255) : Color.FromArgb(180, 255, 100, 100));
            }

            // Обновляем позицию и ширину превью-элемента
            UpdateDragPreview(newStartDay, newEndDay);

            // Обновляем всплывающее окно с информацией
            UpdateDragPopup(newStartDate, newEndDate, validation.IsValid);
        }
        
    private void FinishDrag()
        {
            // The final offset comes from _lastDragPoint, the last MouseMove position, not the
            // button-up position. A click without movement gives deltaDays 0, so nothing is
            // validated or saved, but the board is still redrawn below and the hidden original
            // reappears.
            if (_draggedVacation == null) return;
            
            // Рассчитываем финальное смещение
            var deltaDays = (int)Math.Round((_lastDragPoint.X - _dragStartPoint.X) / DayWidth);
            
            if (deltaDays != 0)
            {
                // Обновляем даты отпуска
                var yearStart = new DateTime(_viewModel.Year, 1, 1);
                var originalStartDate = yearStart.AddDays(_originalStartDay);
                var originalEndDate = yearStart.AddDays(_originalEndDay);
                DateTime newStartDate, newEndDate;
                
                // Определяем, является ли отпуск составным — другая логика применения смещения
                bool isComposite = false;
                var selectedVacation = _viewModel?.GetVacationById(_draggedVacation.VacationId);
                if (selectedVacation != null)
                {
                    isComposite = _viewModel.IsCompositeVacation(selectedVacation);
                }
                
                // Same split as in HandleDragMove. Composite vacations shift both ends by
                // deltaDays; regular ones shift only the start and recompute the end from payable
                // days.
                if (isComposite)
                {
                    // ДЛЯ СОСТАВНЫХ ОТПУСКОВ: перемещаем весь интервал целиком
                    newStartDate = originalStartDate.AddDays(deltaDays);
                    newEndDate = originalEndDate.AddDays(deltaDays);
                }
                else
                {
                    // ДЛЯ ОБЫЧНЫХ ОТПУСКОВ: расчет по payableDaysCount
                    var (payableDaysCount, holidayDaysCount, totalCalendarDays) =
                        _viewModel.GetHolidayInfoInVacation(originalStartDate, originalEndDate);
                        
                    // Не раньше начала года; начало в прошлом году — не раньше прежнего
                    newStartDate = yearStart.AddDays(Math.Max(Math.Min(0, _originalStartDay), _originalStartDay + deltaDays));
                    // These two lines must stay identical to the regular branch in HandleDragMove,
                    // so that the dates saved here are exactly the ones the preview and popup
                    // showed during the move.
                    newEndDate = _viewModel.CalculateVacationEndDate(newStartDate, payableDaysCount);
                }
                
                // ПРОВЕРЯЕМ ВАЛИДНОСТЬ ДАННЫХ ПЕРЕД СОХРАНЕНИЕМ
                var validationResult = _viewModel?.ValidateVacationChanges(_draggedVacation.EmployeeId, _draggedVacation.VacationId,
                                                                         newStartDate, newEndDate, _viewModel.Year) 
                    ?? (false, "Ошибка валидации");
                
                // Validation runs again inside SaveVacationChanges before the dates are written.
                if (validationResult.IsValid)
                {
                    // Сохраняем новые даты
                    SaveVacationChanges(_draggedVacation, newStartDate, newEndDate);
                }
                else
                {
                    // Показываем ошибку и возвращаем отпуск в исходное положение
                    _viewModel?.ShowPopup($"Невозможно переместить отпуск: {validationResult.Message}");
                }
            }
            
            // Удаляем превью-элемент
            RemoveDragPreview();
            _viewModel?.HideDragPopup();
            // The redraw is needed even without a save: the original was removed from the canvas
            // in StartDrag and only a redraw restores it.
            DrawVacationBoard();
            
            // Сбрасываем состояние
            ResetDragState();
            
            // Возвращаем обычный курсор
            Cursor = Cursors.Arrow;
        }
        
        private void UpdateDragPreview(int newStartDay, int newEndDay)
        {
            if (_dragPreviewRect == null || _draggedVacation == null) return;
            
            int employeeIndex = _viewModel.GetEmployeeIndexById(_draggedVacation.EmployeeId);
            if (employeeIndex < 0) return;
            
            var employeeY = _viewModel.HeaderHeight + (employeeIndex * _viewModel.RowHeight);
            var newX = NameColumnWidth + PositionColumnWidth + (newStartDay * DayWidth);
            // The width is at least 1 px. With a regular vacation the end is recomputed, so the
            // preview width can change while dragging.
            var newWidth = Math.Max(1, (newEndDay - newStartDay + 1) * DayWidth);
            
            // Обновляем позицию и ширину превью-элемента (вертикальная позиция остается неизменной)
            Canvas.SetLeft(_dragPreviewRect, newX);
            _dragPreviewRect.Width = newWidth;
            // Высоту НЕ обновляем - она остается постоянной (как строка сотрудника)
        }

        // Обновление всплывающего окна при перетаскивании
        private void UpdateDragPopup(DateTime newStartDate, DateTime newEndDate, bool isValid = true)
        {
            if (_draggedVacation == null) return;
            
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            var originalStartDate = yearStart.AddDays(_originalStartDay);
            var originalEndDate = yearStart.AddDays(_originalEndDay);
            
            var newVacationInfo = _viewModel.GetHolidayInfoInVacation(newStartDate, newEndDate);
            // Both durations are recomputed on every move, so a regular vacation shows its new
            // holiday count as its span changes.
            var originalVacationInfo = _viewModel.GetHolidayInfoInVacation(originalStartDate, originalEndDate);
            
            // Определяем, можно ли перенести отпуск
            var validationStatus = isValid ? "✓ Доступно" : "✗ Недоступно";
            
            _viewModel?.ShowDragPopup($"Сотрудник: {_draggedVacation.EmployeeName}\n" +
                                   $"Должность: {_draggedVacation.Position}\n" +
                                $"Перемещение отпуска\n" +
                                $"Было: {originalStartDate:dd.MM} - {originalEndDate:dd.MM}\n" +
                                $"Длительность: {originalVacationInfo.payableDays}д + {originalVacationInfo.holidayDays}п\n" +
                                $"Стало: {newStartDate:dd.MM} - {newEndDate:dd.MM}\n" +
                                $"Длительность: {newVacationInfo.payableDays}д + {newVacationInfo.holidayDays}п\n" +
                                $"Статус: {validationStatus}");
        }
        
        private void CreateDragPreview(VacationVisual vacation)
        {
            // The preview uses unclamped indices, unlike DrawVacations, so its edges follow the
            // stored dates even across the year boundary. It covers the full row height with no 1
            // px offset.
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            int startDay = (vacation.StartDate - yearStart).Days;
            int endDay = (vacation.EndDate - yearStart).Days;
            
            int employeeIndex = _viewModel.GetEmployeeIndexById(vacation.EmployeeId);
            if (employeeIndex < 0) return;
            
            // The employee row must exist. Otherwise no preview is created, _dragPreviewRect stays
            // null, and the update methods do nothing.
            var employeeY = _viewModel.HeaderHeight + (employeeIndex * _viewModel.RowHeight);
            var startX = NameColumnWidth + PositionColumnWidth + (startDay * DayWidth);
            var width = (endDay - startDay + 1) * DayWidth;
            
            _dragPreviewRect = new Border
            {
                Width = width,
                Height = _viewModel.RowHeight,
                Background = new SolidColorBrush(Color.FromArgb(180, 100, 180, 255)), // Полупрозрачный синий
                BorderBrush = Brushes.Blue,
                BorderThickness = new Thickness(2),
                Tag = vacation
            };
            
            Canvas.SetLeft(_dragPreviewRect, startX);
            // The preview covers the whole row with no 1 px offset, unlike the day cells.
            Canvas.SetTop(_dragPreviewRect, employeeY); // Точно на уровне строки сотрудника
            
            _mainCanvas.Children.Add(_dragPreviewRect);
        }
        
        private void RemoveDragPreview()
        {
            if (_dragPreviewRect != null)
            {
                _mainCanvas.Children.Remove(_dragPreviewRect);
                _dragPreviewRect = null;
            }
        }
        
        // *** МЕТОДЫ ДЛЯ ИЗМЕНЕНИЯ РАЗМЕРА ОТПУСКОВ ***
        
        // Определяет край отпуска под курсором (null для составных отпусков и центра)
        private string? GetResizeEdge(VacationVisual vacation, Point point)
        {
            // Проверяем, является ли отпуск составным
            var selectedVacation = _viewModel?.GetVacationById(vacation.VacationId);
            // Composite vacations never report an edge, so they cannot enter resize from the
            // cursor or the press handler.
            if (selectedVacation != null && _viewModel.IsCompositeVacation(selectedVacation))
            {
                // Для составных отпусков запрещаем изменение размера
                return null;
            }
            
            // Получаем границы прямоугольника отпуска
            var bounds = GetVacationBounds(vacation);
            
            // An employee missing from the current rows yields the empty rect from
            // GetVacationBounds, which means no edge, so the press starts a drag instead.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return null;
            
            // Проверяем, попали ли в зону края (левый или правый границы)
            var relativeX = point.X - bounds.X;
            const double edgeThreshold = 6; // пикселей от краев для изменения размера
            
            // Edge zones are 6 px wide. A 5-day vacation at DayWidth 3 is 15 px wide: 0 to 6
            // resizes the left edge, above 9 resizes the right edge, and only 6 to 9 drags. Below
            // 12 px the zones overlap and left wins. A 3-day, 9 px vacation has no drag zone at
            // all.
            if (relativeX < edgeThreshold)
                return "left";
            else if (relativeX > (bounds.Width - edgeThreshold))
                return "right";
                
            return null;
        }

        // Проверяет, является ли отпуск составным (содержит несколько частей: основной + дополнительный, дорога или только дополнительный)
        public bool IsCompositeVacation(Vacation vacation)
        {
            // Breakdown is split on commas and empty entries are dropped, so a trailing comma adds
            // no part. Two or more parts always mean composite. A null or empty Breakdown never
            // does.
            if (vacation == null || string.IsNullOrEmpty(vacation.Breakdown))
                return false;
                
            var parts = vacation.Breakdown.Split(',', StringSplitOptions.RemoveEmptyEntries);
            
            // Проверяем несколько условий:
            // 1. Если 2 или более частей в Breakdown (составной отпуск)
            if (parts.Length > 1)
                return true;
                
            // 2. Проверяем, является ли единственная часть дорогой (T) или дополнительным отпуском (A)
            if (parts.Length == 1)
            {
                var singlePart = parts[0];
                // A single part counts as composite only when it starts with "T:" or "A:". The
                // check is case-sensitive and has no leading whitespace.
                if (singlePart.StartsWith("T:") || singlePart.StartsWith("A:"))
                    return true; // Дополнительный отпуск или дорога также считаются составными
            }
            
            return false;
        }
        
        private void StartResize(VacationVisual vacation, string edge, Point startPoint)
        {
            // Проверяем, является ли отпуск составным перед началом изменения размера
            var selectedVacation = _viewModel?.GetVacationById(vacation.VacationId);
            // This guard leaves _isResizing false. The press handler already sends composite
            // vacations to StartDrag, so this only matters for other callers.
            if (selectedVacation != null && _viewModel.IsCompositeVacation(selectedVacation))
            {
                _viewModel?.ShowPopup("⚠️ Изменение размера составного отпуска запрещено.\n" +
                                     "Составной отпуск содержит несколько частей (основной + дополнительный или дорога).\n" +
                                     "Вы можете переместить отпуск целиком, но не можете изменить его длительность.");
                return; // Прерываем функцию, не начиная изменение размера
            }

            _resizedVacation = vacation;
            _resizeEdge = edge;
            _resizeStartPoint = startPoint;
            _lastResizePoint = startPoint; // Инициализируем последнюю точку
            _isResizing = true;
            
            // Получаем оригинальные дни отпуска
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            // Stored unclamped, like the drag originals. The resize bounds rely on these values to
            // allow dates that lie outside the year.
            _originalResizeStartDay = (vacation.StartDate - yearStart).Days;
            _originalResizeEndDay = (vacation.EndDate - yearStart).Days;
            
            // Скрываем оригинальный отпуск
            HideVacationElements(vacation);
            
            // Создаем превью для изменения размера
            CreateResizePreview(vacation);
            
            var startDate = yearStart.AddDays(_originalResizeStartDay);
            var endDate = yearStart.AddDays(_originalResizeEndDay);
            var originalVacationInfo = _viewModel.GetHolidayInfoInVacation(startDate, endDate);
            _viewModel?.ShowResizePopup($"Сотрудник: {vacation.EmployeeName}\n" +
                                 $"Должность: {vacation.Position}\n" +
                              $"Изменение размера отпуска\n" +
                              $"Было: {startDate:dd.MM} - {endDate:dd.MM}\n" +
                              $"Длительность: {originalVacationInfo.payableDays}д + {originalVacationInfo.holidayDays}п");
        }
        
        private void HandleResizeMove(MouseEventArgs e)
        {
            if (_resizedVacation == null) return;
            
            var currentPoint = e.GetPosition(_mainCanvas);
            _lastResizePoint = currentPoint; // Обновляем последнюю точку
            
            // Рассчитываем новое смещение
            var deltaDays = (int)Math.Round((currentPoint.X - _resizeStartPoint.X) / DayWidth);
            
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            var originalStartDate = yearStart.AddDays(_originalResizeStartDay);
            var originalEndDate = yearStart.AddDays(_originalResizeEndDay);
            
            DateTime newStartDate = originalStartDate;
            DateTime newEndDate = originalEndDate;
            
            if (_resizeEdge == "left")
            {
                // Изменяем левую границу (начало отпуска)
                var leftDay = _originalResizeStartDay + deltaDays;
                // The start may move up to the original end but never past it, so at least one day
                // always remains. Example: start 100, end 104, delta +10 gives 104, a one-day
                // vacation. The bound applied next follows the drag rule: a start in the previous
                // year, such as -3, cannot go earlier than -3.
                if (leftDay >= _originalResizeEndDay) leftDay = _originalResizeEndDay;
                
                // Не раньше начала года; начало в прошлом году — не раньше прежнего
                newStartDate = yearStart.AddDays(Math.Max(Math.Min(0, _originalResizeStartDay), leftDay));
            }
            else if (_resizeEdge == "right")
            {
                // Изменяем правую границу (конец отпуска)
                var rightDay = _originalResizeEndDay + deltaDays;
                // The end may move down to the original start but never before it. Example: start
                // 100, end 104, delta -10 gives 100. The upper bound is DaysInYear - 1, for
                // example 364, unless the end already lies in the next year, such as 370, in which
                // case it cannot go later than 370.
                if (rightDay <= _originalResizeStartDay) rightDay = _originalResizeStartDay;
                
                // Не позже конца года; конец в следующем году — не позже прежнего
                newEndDate = yearStart.AddDays(Math.Min(Math.Max(DaysInYear - 1, _originalResizeEndDay), rightDay));
            }
            
            // Индексы новых дат от начала года
            int newStartDay = (newStartDate - yearStart).Days;
            int newEndDay = (newEndDate - yearStart).Days;

            // ВАЛИДАЦИЯ В РЕАЛЬНОМ ВРЕМЕНИ
            var validation = ValidateResizeChanges(_resizedVacation, newStartDate, newEndDate);
            // Resize uses the local check, which adds an overlap test on top of the ViewModel
            // validation.
            bool isValid = validation.IsValid;

            // Меняем цвет фона превью-элемента
            if (_resizePreviewRect != null)
            {
                // Orange means the resize is valid and red means it is not.
                _resizePreviewRect.Background = new SolidColorBrush(isValid ? Color.FromArgb(180, 255, 165, 0) : Color.FromArgb(180, 255, 100, 100));
            }

            // Обновляем позицию и ширину превью-элемента
            UpdateResizePreview(newStartDay, newEndDay);

            // Обновляем всплывающее окно с информацией
            UpdateResizePopup(newStartDate, newEndDate, validation.IsValid);
        }
        
        private void FinishResize()
        {
            // Unlike FinishDrag, the cursor is not reset here. The next idle MouseMove over the
            // canvas sets it back to the arrow.
            if (_resizedVacation == null) return;
            
            // Рассчитываем финальное смещение
            var deltaDays = (int)Math.Round((_lastResizePoint.X - _resizeStartPoint.X) / DayWidth);
            
            // A zero offset saves nothing, and the board is still redrawn to restore the hidden
            // original.
            if (deltaDays != 0)
            {
                // Обновляем даты отпуска
                var yearStart = new DateTime(_viewModel.Year, 1, 1);
                var originalStartDate = yearStart.AddDays(_originalResizeStartDay);
                var originalEndDate = yearStart.AddDays(_originalResizeEndDay);
                
                DateTime newStartDate = originalStartDate;
                DateTime newEndDate = originalEndDate;
                
                if (_resizeEdge == "left")
                {
                    // Изменяем левую границу (начало отпуска)
                    var newStartDay = _originalResizeStartDay + deltaDays;
                    // Must match the left-edge rule in HandleResizeMove, so the saved start equals
                    // the previewed one.
                    if (newStartDay >= _originalResizeEndDay) newStartDay = _originalResizeEndDay;
                    
                    // Не раньше начала года; начало в прошлом году — не раньше прежнего
                    newStartDate = yearStart.AddDays(Math.Max(Math.Min(0, _originalResizeStartDay), newStartDay));
                }
                else if (_resizeEdge == "right")
                {
                    // Изменяем правую границу (конец отпуска)
                    var newEndDay = _originalResizeEndDay + deltaDays;
                    // Must match the right-edge rule in HandleResizeMove, so the saved end equals
                    // the previewed one.
                    if (newEndDay <= _originalResizeStartDay) newEndDay = _originalResizeStartDay;
                    
                    // Не позже конца года; конец в следующем году — не позже прежнего
                    newEndDate = yearStart.AddDays(Math.Min(Math.Max(DaysInYear - 1, _originalResizeEndDay), newEndDay));
                }
                
                // ПРОВЕРЯЕМ ВАЛИДНОСТЬ ИЗМЕНЕНИЙ ПЕРЕД СОХРАНЕНИЕМ
                var validationResult = ValidateResizeChanges(_resizedVacation, newStartDate, newEndDate);
                
                if (validationResult.IsValid)
                {
                    // Получаем количество оплачиваемых дней для нового периода
                    var newVacationInfo = _viewModel.GetHolidayInfoInVacation(newStartDate, newEndDate);
                    // The fourth argument is the payable-day count from GetHolidayInfoInVacation,
                    // not the calendar span between the two dates. SaveResizeChanges compares it
                    // with the stored Duration.
                    SaveResizeChanges(_resizedVacation, newStartDate, newEndDate, newVacationInfo.payableDays);
                }
                else
                {
                    // Показываем ошибку и не сохраняем изменения
                    _viewModel?.ShowPopup($"Невозможно изменить размер отпуска: {validationResult.Message}");
                }
            }
            
            // Удаляем превью-элемент
            RemoveResizePreview();
            _viewModel?.HideResizePopup();
            // The redraw brings back the elements removed in StartResize, whether or not anything
            // was saved.
            DrawVacationBoard();
            
            // Сбрасываем состояние
            ResetResizeState();
        }
        
        // Сохраняем изменения при изменении размера
        private void SaveResizeChanges(VacationVisual vacation, DateTime newStartDate, DateTime newEndDate, int newCalendarDays)
        {
            try
            {
                // Валидируем изменения
                var validation = _viewModel?.ValidateVacationChanges(vacation.EmployeeId, vacation.VacationId, newStartDate, newEndDate, _viewModel.Year);
                // A null result, when _viewModel is missing, is treated as invalid, so nothing is
                // updated.
                if (validation?.IsValid != true)
                {
                    _viewModel?.ShowPopup($"Ошибка: {validation?.Message ?? "Неизвестная ошибка"}");
                    return;
                }
                
                // Получаем оригинальный отпуск
                var originalVacation = _viewModel?.GetVacationById(vacation.VacationId);
                // durationDiff is the new payable count minus the stored Duration. Example: 14
                // stored and 17 new gives +3, and 14 stored and 10 new gives -4.
                if (originalVacation != null)
                {
                    // Вычисляем разницу в длительности для корректировки общего использования
                    int durationDiff = newCalendarDays - originalVacation.Duration;
                    
                    // Обновляем длительность и дату в ViewModel
                    _viewModel?.UpdateVacationDatesWithDuration(vacation.VacationId, newStartDate, newEndDate, newCalendarDays, durationDiff);
                }
                else
                {
                    _viewModel?.ShowPopup($"Ошибка: не удалось найти оригинальный отпуск");
                }
            }
            catch
            {
                _viewModel?.ShowPopup("Ошибка при сохранении");
            }
        }

        // Обновление всплывающего окна при изменении размера
        private void UpdateResizePopup(DateTime newStartDate, DateTime newEndDate, bool isValid = true)
        {
            if (_resizedVacation == null) return;
            
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            var originalStartDate = yearStart.AddDays(_originalResizeStartDay);
            var originalEndDate = yearStart.AddDays(_originalResizeEndDay);
            
            var newVacationInfo = _viewModel.GetHolidayInfoInVacation(newStartDate, newEndDate);
            var originalVacationInfo = _viewModel.GetHolidayInfoInVacation(originalStartDate, originalEndDate);
            
            // Определяем, можно ли изменить размер
            var validationStatus = isValid ? "✓ Доступно" : "✗ Недоступно";
            
            _viewModel?.ShowResizePopup($"Сотрудник: {_resizedVacation.EmployeeName}\n" +
                                 $"Должность: {_resizedVacation.Position}\n" +
                              $"Изменение размера отпуска\n" +
                              $"Было: {originalStartDate:dd.MM} - {originalEndDate:dd.MM}\n" +
                              $"Длительность: {originalVacationInfo.payableDays}д + {originalVacationInfo.holidayDays}п\n" +
                              $"Стало: {newStartDate:dd.MM} - {newEndDate:dd.MM}\n" +
                              $"Длительность: {newVacationInfo.payableDays}д + {newVacationInfo.holidayDays}п\n" +
                              $"Статус: {validationStatus}");
        }
        
        private void CreateResizePreview(VacationVisual vacation)
        {
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            int startDay = (vacation.StartDate - yearStart).Days;
            int endDay = (vacation.EndDate - yearStart).Days;
            
            int employeeIndex = _viewModel.GetEmployeeIndexById(vacation.EmployeeId);
            if (employeeIndex < 0) return;
            
            var employeeY = _viewModel.HeaderHeight + (employeeIndex * _viewModel.RowHeight);
            var startX = NameColumnWidth + PositionColumnWidth + (startDay * DayWidth);
            var width = (endDay - startDay + 1) * DayWidth;
            
            _resizePreviewRect = new Border
            {
                Width = width,
                Height = _viewModel.RowHeight,
                Background = new SolidColorBrush(Color.FromArgb(180, 255, 165, 0)), // Оранжевый
                BorderBrush = Brushes.Orange,
                BorderThickness = new Thickness(2),
                Tag = vacation
            };
            
            Canvas.SetLeft(_resizePreviewRect, startX);
            Canvas.SetTop(_resizePreviewRect, employeeY);
            
            _mainCanvas.Children.Add(_resizePreviewRect);
        }
        
        private void UpdateResizePreview(int newStartDay, int newEndDay)
        {
            if (_resizePreviewRect == null || _resizedVacation == null) return;
            
            int employeeIndex = _viewModel.GetEmployeeIndexById(_resizedVacation.EmployeeId);
            if (employeeIndex < 0) return;
            
            var employeeY = _viewModel.HeaderHeight + (employeeIndex * _viewModel.RowHeight);
            var newX = NameColumnWidth + PositionColumnWidth + (newStartDay * DayWidth);
            // No minimum width here. The resize bounds already keep the end at or after the start,
            // so the width is at least one DayWidth.
            var newWidth = (newEndDay - newStartDay + 1) * DayWidth;
            
            // Обновляем позицию и ширину превью-элемента (вертикальная позиция остается неизменной)
            Canvas.SetLeft(_resizePreviewRect, newX);
            _resizePreviewRect.Width = newWidth;
            // Высоту НЕ обновляем - она остается постоянной (как строка сотрудника)
        }
        
        private void RemoveResizePreview()
        {
            if (_resizePreviewRect != null)
            {
                _mainCanvas.Children.Remove(_resizePreviewRect);
                _resizePreviewRect = null;
            }
        }
        
        // ** МЕТОД ДЛЯ ПОКАЗА ПОДСКАЗКИ ПРИ НАВЕДЕНИИ **
        private void ShowHoverToolTip(UIElement control, VacationVisual vacation, Point positionOnCanvas)
        {
            try
            {
                // The tooltip reuses the general popup, so HideHoverToolTip and CloseAllPopups
                // close any other message shown there too.
                if (vacation == null || _viewModel == null) return;

                // Получаем информацию о праздничных днях для отображения в подсказке
                var holidayInfo = _viewModel.GetHolidayInfoInVacation(vacation.StartDate, vacation.EndDate);
                int payableDaysCount = holidayInfo.payableDays;
                int holidayDaysCount = holidayInfo.holidayDays;
                int totalDays = holidayInfo.totalCalendarDays;

                // Формируем текст подсказки
                var tooltipText = $"Сотрудник: {vacation.EmployeeName}\n" +
                                 $"Должность: {vacation.Position}\n" +
                                 $"Период: {vacation.StartDate:dd.MM.yyyy} - {vacation.EndDate:dd.MM.yyyy}\n" +
                                 $"Длительность: {payableDaysCount} оплачиваемых дней + {holidayDaysCount} праздничных\n" +
                                 $"Всего дней отдыха: {totalDays}\n" +
                                 "🔄 Перетащите для перемещения" +
                                 "\n📏 Тяните за края для изменения размера";

                // Показываем попап подсказки
                _viewModel?.ShowPopup(tooltipText);
                
            }
            catch
            {
                // Игнорируем ошибки отображения подсказки
            }
        }
        
        private void HideHoverToolTip()
        {
            // Скрываем попап подсказки
            _viewModel?.HidePopup();
        }

        // *** МЕТОД ДЛЯ ЗАКРЫТИЯ ВСЕХ ПОПАПОВ ***
        private void CloseAllPopups()
        {
            // All three popups are hidden together, so a press never leaves a stale drag or resize
            // popup open.
            _viewModel?.HideDragPopup();
            _viewModel?.HideResizePopup();
            _viewModel?.HidePopup();
        }

        // *** ВСПОМОГАТЕЛЬНЫЕ МЕТОДЫ ***
        
        private void UpdateVacationCursor(VacationVisual vacation, Point point)
        {
            // Устанавливаем курсор в зависимости от положения мыши относительно отпуска
            var selectedVacation = _viewModel?.GetVacationById(vacation.VacationId);
            // Composite vacations always show the move cursor, matching the press handler, which
            // never resizes them.
            if (selectedVacation != null && _viewModel.IsCompositeVacation(selectedVacation))
            {
                // Для составных отпусков - только перемещение (нет изменения размера)
                Cursor = Cursors.SizeAll;
                return;
            }
            
            string? resizeEdge = GetResizeEdge(vacation, point);
            
            if (resizeEdge != null)
                Cursor = Cursors.SizeWE; // Изменение размера
            else
                Cursor = Cursors.SizeAll; // Перетаскивание
        }
        
        /// <summary>
        /// Bounds use unclamped day indices. An employee not in the current rows yields an empty
        /// rect.
        /// </summary>
        private Rect GetVacationBounds(VacationVisual vacation)
        {
            try
            {
                var yearStart = new DateTime(_viewModel.Year, 1, 1);
                int startDay = (vacation.StartDate - yearStart).Days;
                int endDay = (vacation.EndDate - yearStart).Days;
                
                var startX = NameColumnWidth + PositionColumnWidth + (startDay * DayWidth);
                var width = (endDay - startDay + 1) * DayWidth;
                
                int employeeIndex = _viewModel.GetEmployeeIndexById(vacation.EmployeeId);
                if (employeeIndex < 0) return new Rect(0, 0, 0, 0);
                
                var employeeY = _viewModel.HeaderHeight + (employeeIndex * _viewModel.RowHeight);
                var height = _viewModel.RowHeight;
                
                return new Rect(startX, employeeY, width, height);
            }
            catch
            {
                return new Rect(0, 0, 0, 0);
            }
        }
        
        /// <summary>
        /// Removes every element recorded for this vacation from the canvas and from both lookups.
        /// The vacation stays invisible until the next DrawVacationBoard.
        /// </summary>
        private void HideVacationElements(VacationVisual vacation)
        {
            // Скрываем все графические элементы отпуска
            if (_vacationControls.TryGetValue(vacation, out var controls))
            {
                foreach (var control in controls)
                {
                    _mainCanvas.Children.Remove(control);
                    _vacationElements.Remove(control);
                }
                _vacationControls.Remove(vacation);
            }
        }
        
        // *** МЕТОДЫ ДЛЯ ПОДСВЕТКИ И ВАЛИДАЦИИ ***
        
        // Метод для подсветки отпуска при наведении
        private void HighlightVacation(VacationVisual vacation)
        {
            // Добавляем обводку вокруг отпуска
            DrawVacationOutline(vacation, Brushes.Orange, 2);
        }
        
        // Метод для сброса подсветки отпуска
        private void UnhighlightVacation(VacationVisual vacation)
        {
            if (vacation != null)
            {
                // Удаляем только обводку
                RemoveVacationOutline(vacation);
            }
        }
        
        // Метод для рисования обводки вокруг отпуска
        private void DrawVacationOutline(VacationVisual vacation, Brush strokeBrush, double strokeThickness)
        {
            // Рассчитываем координаты отпуска
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            // The outline is found again only through its string Tag, built from the employee name
            // and the start date. Two vacations with the same name and start date share one tag,
            // and removing one removes both outlines.
            int employeeIndex = _viewModel.GetEmployeeIndexById(vacation.EmployeeId);
            
            if (employeeIndex < 0) return;
            
            int startDay = Math.Max(0, (vacation.StartDate - yearStart).Days);
            int endDay = Math.Min(DaysInYear - 1, (vacation.EndDate - yearStart).Days);
            
            // The outline sits 1 px below the row line and is RowHeight - 2 tall, inside the day
            // cells. It uses the same year clamping as DrawVacations and is not hit-testable, so
            // it never takes the mouse from the cells.
            var employeeY = _viewModel.HeaderHeight + (employeeIndex * _viewModel.RowHeight) + 1;
            var startX = NameColumnWidth + PositionColumnWidth + (startDay * DayWidth);
            var width = (endDay - startDay + 1) * DayWidth;
            
            // Проверяем, чтобы прямоугольник отпуска не выходил за границы холста
            if (startX + width > _mainCanvas.Width)
            {
                width = _mainCanvas.Width - startX;
            }

            // Создаем прямоугольник-обводку
            var outlineRect = new Rectangle
            {
                Width = width,
                Height = _viewModel.RowHeight - 2,
                Fill = Brushes.Transparent, // Прозрачный фон
                Stroke = strokeBrush,
                StrokeThickness = strokeThickness,
                IsHitTestVisible = false, // Обводка не перехватывает мышь у отпуска
                Tag = $"outline_{vacation.EmployeeName}_{vacation.StartDate:yyyyMMdd}"
            };
            Canvas.SetLeft(outlineRect, startX);
            Canvas.SetTop(outlineRect, employeeY);
            
            _mainCanvas.Children.Add(outlineRect);
        }
        
        // Метод для удаления обводки отпуска
        private void RemoveVacationOutline(VacationVisual vacation)
        {
            // The loop runs backwards so RemoveAt does not shift the children still to be checked.
            // Only Rectangles whose Tag text starts with the outline tag are removed, and the
            // cells are left alone because their Tag is a VacationVisual.
            var outlineTag = $"outline_{vacation.EmployeeName}_{vacation.StartDate:yyyyMMdd}";
            
            // Удаляем только обводку, не трогая основной отпуск
            for (int i = _mainCanvas.Children.Count - 1; i >= 0; i--)
            {
                if (_mainCanvas.Children[i] is Rectangle rect && 
                    rect.Tag?.ToString()?.StartsWith(outlineTag) == true)
                {
                    _mainCanvas.Children.RemoveAt(i);
                }
            }
        }
        
        // *** МЕТОД ДЛЯ СБРОСА СОСТОЯНИЯ ***
        private void ResetDragState()
        {
            // _lastDragPoint and the original day indices are kept, and StartDrag overwrites them
            // on the next drag.
            _draggedVacation = null;
            _isDragging = false;
            _dragStartPoint = new Point(0, 0);
            // Курсор здесь не сбрасывается
        }
        
        private void ResetResizeState()
        {
            _resizedVacation = null;
            _isResizing = false;
            _resizeEdge = null;
            _resizeStartPoint = new Point(0, 0);
            // Курсор здесь не сбрасывается
        }
        
        // Метод для расчета количества одновременно отсутствующих сотрудников по дням
        private int[] CalculateDailyVacationCount()
        {
            // The count is per vacation, not per distinct employee. Every entry in VacationVisuals
            // adds 1 to each of its days, and the array has exactly DaysInYear slots.
            var yearStart = new DateTime(_viewModel.Year, 1, 1);
            var dailyVacationCount = new int[DaysInYear];

            if (_viewModel?.VacationVisuals == null)
                return dailyVacationCount;

            foreach (var vacation in _viewModel.VacationVisuals)
            {
                // The same clamping as in DrawVacations. For a vacation outside the year, startDay
                // ends up greater than endDay and the loop adds nothing, so the array is never
                // indexed out of range.
                int startDay = Math.Max(0, (vacation.StartDate - yearStart).Days);
                int endDay = Math.Min(DaysInYear - 1, (vacation.EndDate - yearStart).Days);

                for (int day = startDay; day <= endDay; day++)
                {
                    dailyVacationCount[day]++;
                }
            }
            
            return dailyVacationCount;
        }

        // Сохраняем изменения при перетаскивании
        private void SaveVacationChanges(VacationVisual vacation, DateTime newStartDate, DateTime newEndDate)
        {
            try
            {
                // ВАЛИДИРУЕМ ИЗМЕНЕНИЯ
                var validation = _viewModel?.ValidateVacationChanges(vacation.EmployeeId, vacation.VacationId, newStartDate, newEndDate, _viewModel.Year);
                // As in SaveResizeChanges, a null validation result stops the save.
                if (validation?.IsValid != true)
                {
                    _viewModel?.ShowPopup($"Ошибка: {validation?.Message ?? "Неизвестная ошибка"}");
                    return;
                }
                
                // Обновляем дату в ViewModel
                _viewModel?.UpdateVacationDates(vacation.VacationId, newStartDate, newEndDate);
            }
            catch
            {
                _viewModel?.ShowPopup("Ошибка при сохранении");
            }
        }

        // Метод валидации изменений размера отпуска
        private (bool IsValid, string Message) ValidateResizeChanges(VacationVisual vacation, DateTime newStartDate, DateTime newEndDate)
        {
            // The cheap local date checks run first, then the ViewModel limits through
            // CheckVacationDaysLimit, then the overlap check. The first failure is returned with
            // its message.
            try
            {
                // 1. Проверяем, что дата начала меньше или равна дате окончания
                if (newStartDate > newEndDate)
                {
                    return (false, "Дата начала не может быть позже даты окончания");
                }
                
                // 2. Проверяем, что отпуск имеет минимальную длительность
                int minRequiredDays = 1; // Минимум 1 день
                // Duration counts both ends, so a start equal to the end is 1 day.
                int actualDuration = (newEndDate - newStartDate).Days + 1;
                if (actualDuration < minRequiredDays)
                {
                    return (false, $"Минимальная длительность отпуска - {minRequiredDays} день");
                }
                
                // 3. Проверяем максимальные дни отпуска по всем источникам
                var totalDaysResult = CheckVacationDaysLimit(vacation, newStartDate, newEndDate);
                if (!totalDaysResult.IsValid)
                {
                    return totalDaysResult;
                }
                
                // 4. Проверяем на пересечение с другими отпусками того же сотрудника
                bool hasOverlap = HasOverlappingVacations(vacation, newStartDate, newEndDate);
                
                if (hasOverlap)
                {
                    return (false, "Отпуск пересекается с другим отпуском этого сотрудника");
                }
                
                return (true, "Валидация пройдена успешно");
            }
            catch
            {
                return (false, "Ошибка при проверке ограничений");
            }
        }
        
        // Проверяет, не пересекается ли новый отпуск с другими отпусками того же сотрудника
        private bool HasOverlappingVacations(VacationVisual currentVacation, DateTime newStartDate, DateTime newEndDate)
        {
            // Only entries with a positive VacationId are compared, and the edited vacation itself
            // is skipped. ToList takes a snapshot before filtering.
            if (_viewModel?.VacationVisuals == null) return false;


            // Проверяем только реальные отпуска из базы данных (не временные с отрицательными ID)
            foreach (var otherVacation in _viewModel.VacationVisuals.ToList().
                         Where(v => v.EmployeeId == currentVacation.EmployeeId && 
                               v.VacationId != currentVacation.VacationId &&
                               v.VacationId > 0)) // Игнорируем временные отпуска
            {
                // Проверяем пересечение периодов
                if (newStartDate <= otherVacation.EndDate && newEndDate >= otherVacation.StartDate)
                {
                    // Both ends are inclusive. If the other vacation is 1 to 10 March and the new
                    // one starts on 10 March, they overlap.
                    return true;
                }
            }
            
            return false;
        }
        
        // Метод для проверки лимита дней отпуска
        private (bool IsValid, string Message) CheckVacationDaysLimit(VacationVisual vacation, DateTime newStartDate, DateTime newEndDate)
        {
            // This is the same ViewModel validation that SaveResizeChanges runs again before
            // saving. A null ViewModel counts as invalid.
            try
            {
                // Используем метод валидации из ViewModel, который учитывает все ограничения
                var validationResult = _viewModel?.ValidateVacationChanges(
                    vacation.EmployeeId, vacation.VacationId, newStartDate, newEndDate, _viewModel.Year);

                if (validationResult == null)
                {
                    return (false, "Ошибка валидации");
                }

                return validationResult.Value;
            }
            catch
            {
                return (false, "Ошибка при проверке лимита дней отпуска");
            }
        }

        private void YearComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Only a boxed int selection changes the year. Other item types are ignored.
                if (_viewModel != null && _yearComboBox.SelectedItem != null)
                {
                    if (_yearComboBox.SelectedItem is int selectedYear)
                    {
                        // Changing the year can change DaysInYear, for example to 366, so DayWidth
                        // is recalculated before the board is redrawn.
                        _viewModel.Year = selectedYear;
                        UpdateAutoWidth(); // Обновляем ширину после изменения года
                    }
                }
            }
            catch
            {
                // Игнорируем ошибки смены года
            }
        }
    }
}
