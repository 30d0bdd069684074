/*
 * A department holding its positions. Name and IsExpanded notify when changed, but assigning a new
 * Positions collection raises no notification.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VacationPlannerWPF.Models
{
    public partial class Department : ObservableObject
    {
        public int Id { get; set; }

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private bool _isExpanded;

        public ObservableCollection<Position> Positions { get; set; } = new();
    }
}
