using System;
using System.Collections.Generic;
using System.Linq;
using VacationPlannerWPF.Models;

namespace VacationPlannerWPF.Dialogs
{
    // Редактирование отпуска: та же форма и те же правила, что в AddVacationDialog,
    // заполненная из отпуска; сам отпуск в лимитах не учитывается.
    public class EditVacationDialog : AddVacationDialog
    {
        private readonly Vacation _vacation;

        /// <summary>
        /// The base dialog checks limits against the vacation list passed here, so the vacation
        /// being edited must be left out of it by Id.
        /// </summary>
        public EditVacationDialog(Vacation vacation, List<Employee> employees, List<Holiday> holidays, List<Vacation> existingVacations)
            : base(employees,
                   holidays,
                   // Отделы берём из сотрудников
                   employees.GroupBy(e => e.DepartmentId)
                            .Select(g => new Department { Id = g.Key, Name = g.First().Department })
                            .ToList(),
                   vacation.StartDate.Year,
                   existingVacations.Where(v => v.Id != vacation.Id).ToList())
        {
            _vacation = vacation;
            Title = "Редактировать отпуск";

            SelectedDate = vacation.StartDate;
            DisplayDate = vacation.StartDate;

            // Отдел и сотрудник (сотрудник сбрасывает основные дни и пересобирает доп. отпуска)
            var employee = Employees.FirstOrDefault(e => e.Id == vacation.EmployeeId);
            // If the employee is missing from the list, employee is null and no department
            // matches, so both selections stay empty.
            SelectedDepartment = Departments.FirstOrDefault(d => d.Id == employee?.DepartmentId);
            SelectedEmployee = employee;

            // Отпуск остаётся у своего сотрудника: отдел и сотрудник видны, но не меняются
            DepartmentComboBox.IsEnabled = false;
            EmployeeComboBox.IsEnabled = false;

            // Разбивка "M:n,T:n,A:id:n[:name]"; старые отпуска без разбивки — целиком основной или доп. отпуск
            string breakdown = !string.IsNullOrEmpty(vacation.Breakdown) ? vacation.Breakdown
                : vacation.Type == VacationType.Main ? $"M:{vacation.Duration}"
                : $"A:{vacation.AdditionalVacationId}:{vacation.Duration}";

            int mainDays = 0;
            int travelDays = 0;
            // The breakdown is parsed only after SelectedEmployee is set. Selecting the employee
            // resets main days and rebuilds the wrappers, which would wipe values set earlier.
            foreach (var part in breakdown.Split(','))
            {
                var tokens = part.Split(':');
                if (tokens[0] == "M" && tokens.Length >= 2)
                {
                    // A token that fails to parse gives 0. A repeated M or T token overwrites the
                    // earlier value.
                    int.TryParse(tokens[1], out mainDays);
                }
                else if (tokens[0] == "T" && tokens.Length >= 2)
                {
                    int.TryParse(tokens[1], out travelDays);
                }
                else if (tokens[0] == "A" && tokens.Length >= 3 &&
                         int.TryParse(tokens[1], out int addId) && int.TryParse(tokens[2], out int addDays))
                {
                    // Ids not among the selected employee's wrappers are dropped. A fourth token
                    // (the name) is ignored. For example, "M:10,A:7:3:x,T:2" gives 10 main days, 2
                    // travel days and 3 days for wrapper 7.
                    var wrapper = AdditionalVacationWrappers.FirstOrDefault(w => w.Id == addId);
                    if (wrapper != null)
                    {
                        wrapper.DaysToTake = addDays;
                    }
                }
            }

            // Сначала основные дни: от них зависит, разрешены ли дни на дорогу
            MainVacationDaysToTake = mainDays;
            // When there are no travel days, IncludesTravelDays keeps whatever value the base
            // dialog set.
            if (travelDays > 0)
            {
                IncludesTravelDays = true;
                TravelDaysCount = travelDays;
            }
        }

        /// <summary>
        /// This hides the base method with new rather than overriding it. A caller holding the
        /// dialog as AddVacationDialog gets the base result without the Id.
        /// </summary>
        public new Vacation GetVacation()
        {
            var result = base.GetVacation();
            if (result != null)
            {
                // Only the Id is carried over from the edited vacation; every other value comes
                // from the form.
                result.Id = _vacation.Id;
            }
            return result;
        }
    }
}
