/*
 * Company name and director details; the text fields start as empty strings rather than null.
 */
namespace VacationPlannerWPF.Models
{
    public class CompanyData
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Director { get; set; } = string.Empty;
        public string DirectorPosition { get; set; } = string.Empty;
    }
}
