/*
 * Lists the two vacation kinds: main and additional.
 */
namespace VacationPlannerWPF.Models
{
    public enum VacationType
    {
        Main,
        Additional,
    }
}
