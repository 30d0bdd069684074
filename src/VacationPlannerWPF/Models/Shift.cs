/*
 * One numbered shift of a position, carrying the position and department names alongside the id
 * for display.
 */
namespace VacationPlannerWPF.Models
{
    public class Shift
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int PositionId { get; set; }
        public int ShiftNumber { get; set; }
        public string Description { get; set; }
        public string PositionName { get; set; }
        public string DepartmentName { get; set; }
    }
}
