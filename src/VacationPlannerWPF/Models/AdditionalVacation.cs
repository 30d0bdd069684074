/*
 * An extra vacation entitlement, in days, granted to one employee.
 */
namespace VacationPlannerWPF.Models
{
    public class AdditionalVacation
    {
        public int Id { get; set; }
        public int EmployeeId { get; set; }
        public string Name { get; set; }
        public int Days { get; set; }
    }
}
