/*
 * A booked vacation period for one employee, with the employee, department, position and shift
 * copied in as text.
 */
using System;

namespace VacationPlannerWPF.Models
{
    public class Vacation
    {
        public int Id { get; set; }
        public int EmployeeId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// New instances start as approved unless the status is set otherwise.
        /// </summary>
        public string Status { get; set; } = "approved";
        /// <summary>
        /// Stored, not computed from StartDate and EndDate, so whoever sets the dates must keep it
        /// in step.
        /// </summary>
        public int Duration { get; set; }
        public string EmployeeName { get; set; }
        public string EmployeePersonnelNumber { get; set; }
        public string Department { get; set; }
        public string Position { get; set; }
        public string Shift { get; set; }
        public VacationType Type { get; set; }
        public string Reason { get; set; }
        public bool IncludesTravelDays { get; set; }
        /// <summary>
        /// Null when no additional entitlement is linked.
        /// </summary>
        public int? AdditionalVacationId { get; set; }

        // Разбивка дней: "M:n,T:n,A:id:n[:name]"
        public string Breakdown { get; set; }
    }
}
