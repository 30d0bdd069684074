/*
 * A named extra-leave entry with a day count, not tied to any employee.
 */
namespace VacationPlannerWPF.Models
{
    public class AdditionalVacationTemplate
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Days { get; set; }
    }
}
