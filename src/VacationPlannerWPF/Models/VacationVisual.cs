/*
 * Display data for one vacation bar: a flattened copy of vacation and employee fields plus a WPF
 * color and tooltip text. Its properties raise no change notifications, so later edits are not
 * pushed to bound controls.
 */
using System;
using System.Windows.Media;

namespace VacationPlannerWPF.Models
{
    // Отпуск в виде полосы на графике отпусков
    public class VacationVisual
    {
        public int VacationId { get; set; }
        public int EmployeeId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Duration { get; set; }
        public string EmployeeName { get; set; }
        public string Position { get; set; }
        public string Department { get; set; }
        public string Shift { get; set; }
        public Color Color { get; set; }
        public string ToolTip { get; set; }
    }
}
