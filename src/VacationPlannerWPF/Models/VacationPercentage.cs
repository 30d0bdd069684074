/*
 * A month's name paired with a percentage that notifies on change through its generated Percentage
 * property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VacationPlannerWPF.Models
{
    public partial class VacationPercentage : ObservableObject
    {
        // Название месяца по-русски ("Январь" ...)
        public string Month { get; set; }

        [ObservableProperty]
        private int _percentage;
    }
}
