/*
 * A holiday date with a descriptive comment.
 */
using System;

namespace VacationPlannerWPF.Models
{
    public class Holiday
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Comment { get; set; }
    }
}
