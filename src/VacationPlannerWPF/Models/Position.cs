/*
 * A position within a department, with its vacation day count and shift count. Name, VacationDays,
 * ShiftCount and Shifts notify on change, including when the whole Shifts collection is replaced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VacationPlannerWPF.Models
{
    public partial class Position : ObservableObject
    {
        public int Id { get; set; }

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private int _vacationDays;

        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }

        [ObservableProperty]
        private int _shiftCount;

        [ObservableProperty]
        private ObservableCollection<Shift> _shifts = new();
    }
}
