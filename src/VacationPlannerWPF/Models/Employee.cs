/*
 * An employee record that carries the ids of its department, position and shift, their display
 * names, and the day counts used for vacation entitlement. Only UsedDays and TravelDaysUsed raise
 * change notifications, through properties generated from the underscored fields; the other fields
 * change silently.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VacationPlannerWPF.Models
{
    public partial class Employee : ObservableObject
    {
        public int Id { get; set; }
        public string PersonnelNumber { get; set; }
        public string Name { get; set; }
        public int DepartmentId { get; set; }
        public int PositionId { get; set; }
        public int ShiftId { get; set; }
        /// <summary>
        /// Display names kept next to the ids above; nothing here keeps the two in step.
        /// </summary>
        public string Department { get; set; }
        public string Position { get; set; }
        public string Shift { get; set; }
        public int VacationDays { get; set; }
        public int PositionShiftCount { get; set; }
        public int TravelDays { get; set; }

        [ObservableProperty]
        private int _usedDays;

        [ObservableProperty]
        private bool _travelDaysUsed;

        public ObservableCollection<AdditionalVacation> AdditionalVacations { get; set; } = new();
    }
}
