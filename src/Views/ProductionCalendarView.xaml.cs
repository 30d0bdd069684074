/*
 * Switches between two Grid panels, a holidays calendar and a vacation percentage view, using two
 * navigation buttons, and keeps the visible panel and the button styles in step. Controls are
 * cached on Loaded, and every Loaded resets the screen to the holidays panel. Both Show methods go
 * through UpdateActiveButtons, so the styling follows visibility.
 */
using System.Windows;
using System.Windows.Controls;

namespace VacationPlannerWPF.Views
{
    public partial class ProductionCalendarView : UserControl
    {
        /// <summary>
        /// Cached on Loaded; before that they are null and the Show and style methods skip them.
        /// </summary>
        private Button _holidaysButton;
        private Button _vacationPercentageButton;
        private Grid _holidaysView;
        private Grid _vacationPercentageView;

        public ProductionCalendarView()
        {
            InitializeComponent();
            this.Loaded += ProductionCalendarView_Loaded;
        }

        private void ProductionCalendarView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the tree, and each time the
            // view returns to the holidays panel.
            FindControlsAndInitialize();
        }

        private void FindControlsAndInitialize()
        {
            // Находим кнопки навигации
            _holidaysButton = HolidaysButton;
            _vacationPercentageButton = VacationPercentageButton;
            
            // Находим представления
            _holidaysView = HolidaysView;
            _vacationPercentageView = VacationPercentageView;

            // Показываем начальный вид
            ShowHolidaysView();
        }

        private void HolidaysButton_Click(object sender, RoutedEventArgs e)
        {
            ShowHolidaysView();
        }

        private void VacationPercentageButton_Click(object sender, RoutedEventArgs e)
        {
            ShowVacationPercentageView();
        }

        private void ShowHolidaysView()
        {
            // Показываем представление календаря праздников
            if (_holidaysView != null)
                _holidaysView.Visibility = Visibility.Visible;
                
            // Скрываем представление процента отпусков
            if (_vacationPercentageView != null)
                _vacationPercentageView.Visibility = Visibility.Collapsed;
                
            // Обновляем активность кнопок
            UpdateActiveButtons(true, false);
        }

        /// <summary>
        /// Collapsed rather than Hidden, so the inactive panel takes no layout space.
        /// </summary>
        private void ShowVacationPercentageView()
        {
            // Скрываем представление календаря праздников
            if (_holidaysView != null)
                _holidaysView.Visibility = Visibility.Collapsed;
                
            // Показываем представление процента отпусков
            if (_vacationPercentageView != null)
                _vacationPercentageView.Visibility = Visibility.Visible;
                
            // Обновляем активность кнопок
            UpdateActiveButtons(false, true);
        }

        /// <summary>
        /// Resets both buttons to NavButton, then applies NavButtonActive to one; if both flags are
        /// true the holidays button wins, and if neither is true both stay plain.
        /// </summary>
        private void UpdateActiveButtons(bool isHolidaysActive, bool isPercentageActive)
        {
            // Сбрасываем все кнопки на обычный стиль
            if (_holidaysButton != null)
                _holidaysButton.Style = (System.Windows.Style)FindResource("NavButton");
            if (_vacationPercentageButton != null)
                _vacationPercentageButton.Style = (System.Windows.Style)FindResource("NavButton");

            // Устанавливаем активный стиль для текущей кнопки
            if (isHolidaysActive && _holidaysButton != null)
                _holidaysButton.Style = (System.Windows.Style)FindResource("NavButtonActive");
            else if (isPercentageActive && _vacationPercentageButton != null)
                _vacationPercentageButton.Style = (System.Windows.Style)FindResource("NavButtonActive");
        }
    }
}
