/*
 * One cell of a month calendar grid; only IsSelected, generated from _isSelected, raises change
 * notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VacationPlannerWPF.Models
{
    public partial class CalendarDay : ObservableObject
    {
        public DateTime Date { get; set; }
        public bool IsEmpty { get; set; }
        public bool IsWeekend { get; set; }

        [ObservableProperty]
        private bool _isSelected;
    }
}
