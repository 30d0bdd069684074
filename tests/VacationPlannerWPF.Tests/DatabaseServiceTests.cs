/*
 * Tests DatabaseService end to end against a real SQLite file in a fresh temporary folder per
 * test. The constructor points XDG_CONFIG_HOME at that folder before any service exists, and
 * Dispose restores the old value and removes the folder. Start builds a new service after forcing
 * the private first-run flag, so two Start calls in one test act as two program runs on the same
 * file. Staff and NewVacation build the shared fixtures that most tests then change and read back
 * through the public methods.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Data.Sqlite;
using VacationPlannerWPF.Models;
using VacationPlannerWPF.Services;
using Xunit;

// DatabaseService находит свой файл через XDG_CONFIG_HOME, а он общий для всего процесса.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VacationPlannerWPF.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder and its own
    /// database file.
    /// </summary>
    public class DatabaseServiceTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder exists and the old
        /// variable is captured before the override.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("vacation-planner-").FullName;
        /// <summary>
        /// May be null; passing null back to SetEnvironmentVariable removes the variable instead of
        /// setting it.
        /// </summary>
        private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// The next calendar year, fixed once per process; the sample vacations are expected to
        /// start in it, and the tests put their own dates there too.
        /// </summary>
        private static readonly int Year = DateTime.Now.Year + 1;

        public DatabaseServiceTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

        public void Dispose()
        {
            // Restored first so later code in the process no longer resolves paths to the folder
            // being deleted.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            // Pooled connections can keep the database file open, and an open file can make the
            // recursive delete below fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        // Запуск программы на файле этого теста; firstRun: как новый процесс, который добавляет тестовые данные в пустую базу.
        private static DatabaseService Start(bool firstRun = false)
        {
            // The field is static, so each call resets it for this and every later service; the
            // null target is required for a static field.
            typeof(DatabaseService).GetField("_isFirstRun", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, firstRun);
            // Each new service opens the file found through the current XDG_CONFIG_HOME, so
            // switching the variable between calls switches databases.
            return new DatabaseService();
        }

        /// <summary>
        /// Builds one department, one two-shift position and one employee on that position's first
        /// shift with a 5-day additional vacation. Each Add call must fill the Id of the object it
        /// gets, because the next object uses it.
        /// </summary>
        private static (Department dept, Position pos, Employee emp) Staff(DatabaseService db)
        {
            var dept = new Department { Name = "Склад" };
            Assert.True(db.AddDepartment(dept));
            var pos = new Position { Name = "Кладовщик", VacationDays = 28, DepartmentId = dept.Id, ShiftCount = 2 };
            Assert.True(db.AddPosition(pos));
            // pos.Shifts[0] is read right after AddPosition, so this relies on AddPosition
            // creating ShiftCount shifts and storing them on the object.
            var emp = new Employee
            {
                PersonnelNumber = "100", Name = "Орлов Олег Олегович", DepartmentId = dept.Id, PositionId = pos.Id,
                ShiftId = pos.Shifts[0].Id, VacationDays = 28, PositionShiftCount = 2, TravelDays = 2,
                AdditionalVacations = new ObservableCollection<AdditionalVacation> { new() { Name = "Ненормированный день", Days = 5 } }
            };
            Assert.True(db.AddEmployee(emp));
            return (dept, pos, emp);
        }

        /// <summary>
        /// EndDate is inclusive: a start of June 1 with 15 days gives June 15. The breakdown string
        /// is passed through as given and is not checked against the day count.
        /// </summary>
        private static Vacation NewVacation(int employeeId, DateTime start, int days, string breakdown) => new()
        {
            EmployeeId = employeeId, StartDate = start, EndDate = start.AddDays(days - 1), Duration = days, Breakdown = breakdown
        };

        // ---------- задача 1: запуск ----------

        [Fact]
        public void FirstStart_AddsSampleDataOnlyToAnEmptyDatabase()
        {
            // Called twice on the same file below, so every count here also proves the second
            // first-run start added nothing.
            void AssertSampleData(DatabaseService db)
            {
                // The comparison is order-sensitive, so GetDepartments is expected to return these
                // names in alphabetical order.
                Assert.Equal(new[] { "Бухгалтерия", "ИТ", "Маркетинг", "Отдел кадров", "Продажи", "Производство" },
                    db.GetDepartments().Select(d => d.Name));
                var positions = db.GetPositions();
                Assert.Equal(8, positions.Count);
                // Each position owns exactly ShiftCount shifts; with 8 positions and 11 shifts in
                // all, the ShiftCounts add up to 11, 3 of them from the engineer position.
                Assert.All(positions, p => Assert.Equal(p.ShiftCount, p.Shifts.Count));
                Assert.Equal(3, positions.Single(p => p.Name == "Инженер").Shifts.Count);
                Assert.Equal(11, db.GetShifts().Count);
                var employees = db.GetEmployees();
                Assert.Equal(8, employees.Count);
                // The personnel number stays the string "001", leading zeros included.
                var ivanov = employees.Single(e => e.PersonnelNumber == "001");
                Assert.Equal(("ИТ", "Разработчик"), (ivanov.Department, ivanov.Position));
                // смена каждого сотрудника — первая смена его должности
                Assert.All(employees, e => Assert.Equal(
                    positions.Single(p => p.Id == e.PositionId).Shifts.Single(s => s.ShiftNumber == 1).Id, e.ShiftId));
                var vacations = db.GetVacations();
                Assert.Equal(3, vacations.Count);
                Assert.All(vacations, v => Assert.Equal(Year, v.StartDate.Year));
                // дни тестовых отпусков учтены как использованные
                Assert.All(vacations, v =>
                {
                    // Used days for the year must equal this one vacation's length, both from the
                    // query and from the UsedDays loaded with the employee list.
                    Assert.Equal(v.Duration, db.GetEmployeeUsedVacationDays(v.EmployeeId, Year));
                    Assert.Equal(v.Duration, employees.Single(e => e.Id == v.EmployeeId).UsedDays);
                });
                Assert.Equal(7, db.GetHolidays().Count);
                // One percentage row per month.
                Assert.Equal(12, db.GetVacationPercentages().Count);
            }

            // в базу, где уже есть данные пользователя, тестовые данные не добавляются
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "own")).FullName);
            // A normal start in the separate "own" folder creates a database that already holds a
            // user department.
            Assert.True(Start().AddDepartment(new Department { Name = "Склад" }));
            // A first-run start on that non-empty file must leave it as it was.
            var started = Start(firstRun: true);
            Assert.Equal(new[] { "Склад" }, started.GetDepartments().Select(d => d.Name));
            Assert.Empty(started.GetEmployees());

            // Back to the test's own folder, where no database file has been made yet, so the
            // first-run start meets an empty database.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
            AssertSampleData(Start(firstRun: true));
            AssertSampleData(Start(firstRun: true)); // следующий запуск на том же файле ничего не добавляет
        }

        // ---------- задача 2: данные компании ----------

        [Fact]
        public void CompanyData_SavedAndShownAtTheNextStart()
        {
            var db = Start();
            Assert.True(db.SaveCompanyData(new CompanyData { Name = "ООО Ромашка", Director = "Иванов И.И.", DirectorPosition = "Директор" }));
            // The second save replaces the first rather than adding a second company record.
            Assert.True(db.SaveCompanyData(new CompanyData { Name = "ООО Лютик", Director = "Петров П.П.", DirectorPosition = "Генеральный директор" }));

            // Read through a new service, so the value comes from the file and not from memory.
            var company = Start().GetCompanyData();
            Assert.Equal(("ООО Лютик", "Петров П.П.", "Генеральный директор"), (company.Name, company.Director, company.DirectorPosition));
        }

        // ---------- задача 3: отделы ----------

        [Fact]
        public void Departments_AddRenameDelete_NamesUnique_DeleteTakesPositionsAndFreesEmployees()
        {
            var db = Start();
            var (dept, pos, emp) = Staff(db);
            // A duplicate name is refused with false, not an exception, and nothing is added.
            Assert.False(db.AddDepartment(new Department { Name = "Склад" }));
            Assert.Single(db.GetDepartments());

            dept.Name = "Логистика";
            Assert.True(db.UpdateDepartment(dept));
            var stored = Assert.Single(db.GetDepartments());
            Assert.Equal("Логистика", stored.Name);
            // Renaming keeps the department's position attached.
            Assert.Equal(pos.Id, Assert.Single(stored.Positions).Id);

            // Deleting the department also removes its positions and their shifts; the employee
            // stays, with DepartmentId 0 and an empty department name.
            Assert.True(db.DeleteDepartment(dept.Id));
            Assert.Empty(db.GetDepartments());
            Assert.Empty(db.GetPositions());
            Assert.Empty(db.GetShiftsByPosition(pos.Id));
            var left = db.GetEmployee(emp.Id);
            Assert.NotNull(left);
            Assert.Equal((0, ""), (left.DepartmentId, left.Department));
        }

        // ---------- задача 4: должности и смены ----------

        [Fact]
        public void Positions_ShiftCountMakesShifts_ChangeRebuildsThem_DeleteFreesEmployees()
        {
            var db = Start();
            var (dept, _, emp) = Staff(db);
            var pos = new Position { Name = "Грузчик", VacationDays = 28, DepartmentId = dept.Id, ShiftCount = 3 };
            Assert.True(db.AddPosition(pos));
            // ShiftCount 3 gives shifts numbered 1, 2 and 3.
            Assert.Equal(new[] { 1, 2, 3 }, db.GetPosition(pos.Id).Shifts.Select(s => s.ShiftNumber));

            pos.ShiftCount = 1;
            pos.Name = "Старший грузчик";
            // Lowering ShiftCount to 1 rebuilds the shifts, leaving only number 1.
            Assert.True(db.UpdatePosition(pos));
            var stored = db.GetPosition(pos.Id);
            Assert.Equal("Старший грузчик", stored.Name);
            Assert.Equal(new[] { 1 }, stored.Shifts.Select(s => s.ShiftNumber));

            // как EditPosition: после пересоздания смен число смен сохраняется у сотрудников должности
            var staffPosition = db.GetPosition(emp.PositionId);
            // Raising the staff position to 3 shifts recreates its shifts; the loop then writes
            // the new count onto each employee of that position.
            staffPosition.ShiftCount = 3;
            Assert.True(db.UpdatePosition(staffPosition));
            foreach (var employee in db.GetEmployees().Where(e => e.PositionId == staffPosition.Id))
            {
                employee.PositionShiftCount = staffPosition.ShiftCount;
                Assert.True(db.UpdateEmployee(employee));
            }
            // сотрудник остаётся в смене с тем же номером
            var rebuilt = db.GetEmployee(emp.Id);
            // After the rebuild the employee still shows shift 1, and its stored shift count is
            // now 3.
            Assert.Equal((3, "Смена 1"), (rebuilt.PositionShiftCount, rebuilt.Shift));

            // Deleting a position removes its shifts and resets PositionId and ShiftId of its
            // employees to 0; the other position is left alone.
            Assert.True(db.DeletePosition(emp.PositionId));
            Assert.Null(db.GetPosition(emp.PositionId));
            Assert.Empty(db.GetShiftsByPosition(emp.PositionId));
            var left = db.GetEmployee(emp.Id);
            Assert.Equal((0, 0), (left.PositionId, left.ShiftId));
            Assert.Equal(new[] { pos.Id }, db.GetPositions().Select(p => p.Id));
        }

        // ---------- задача 5: сотрудники ----------

        [Fact]
        public void Employees_AddUpdateDelete_WithAdditionalVacations()
        {
            var db = Start();
            var (_, pos, emp) = Staff(db);
            var stored = db.GetEmployee(emp.Id);
            // GetEmployee fills the department, position and shift names as well as the ids.
            Assert.Equal(("100", "Орлов Олег Олегович", "Склад", "Кладовщик", "Смена 1"),
                (stored.PersonnelNumber, stored.Name, stored.Department, stored.Position, stored.Shift));
            Assert.Equal(("Ненормированный день", 5), (stored.AdditionalVacations.Single().Name, stored.AdditionalVacations.Single().Days));

            stored.Name = "Орлов Олег Петрович";
            // The second shift of the position, shown as "Смена 2".
            stored.ShiftId = pos.Shifts[1].Id;
            stored.VacationDays = 31;
            // Captured before the update so its Id can be compared afterwards.
            var kept = stored.AdditionalVacations.Single();
            stored.AdditionalVacations.Add(new() { Name = "Стаж", Days = 2 });
            Assert.True(db.UpdateEmployee(stored));
            var updated = Assert.Single(db.GetEmployees());
            Assert.Equal(("Орлов Олег Петрович", "Смена 2", 31), (updated.Name, updated.Shift, updated.VacationDays));
            // Sorted before comparing, because the order of returned additional vacations is not
            // part of the check.
            Assert.Equal(new[] { "Ненормированный день", "Стаж" }, updated.AdditionalVacations.Select(a => a.Name).OrderBy(n => n));
            // оставшийся доп. отпуск сохраняет id: на него ссылается разбивка отпусков "A:id:n"
            Assert.Equal(kept.Id, updated.AdditionalVacations.Single(a => a.Name == kept.Name).Id);

            Assert.True(db.DeleteEmployee(emp.Id));
            Assert.Null(db.GetEmployee(emp.Id));
            // Deleting the employee also deletes their additional vacations.
            Assert.Empty(db.GetAdditionalVacations(emp.Id));
        }

        [Fact]
        public void Employees_EmptyOrTakenPersonnelNumber_IsReplacedByTheNewId()
        {
            var db = Start();
            var (_, _, first) = Staff(db);
            Employee Colleague(string number, string name) => new()
                { PersonnelNumber = number, Name = name, DepartmentId = first.DepartmentId, PositionId = first.PositionId, ShiftId = first.ShiftId };
            // A whitespace-only number counts as empty.
            var blank = Colleague(" ", "Без номера");
            var taken = Colleague("100", "С чужим номером");
            Assert.True(db.AddEmployee(blank));
            Assert.True(db.AddEmployee(taken));
            // Both the empty and the already-used number are replaced by the new employee's Id as
            // text, e.g. Id 2 becomes "2".
            Assert.Equal(blank.Id.ToString(), db.GetEmployee(blank.Id).PersonnelNumber);
            Assert.Equal(taken.Id.ToString(), db.GetEmployee(taken.Id).PersonnelNumber);

            // The same rule holds on update: "100" is taken by the first employee, so blank gets
            // its Id back and the first employee keeps "100".
            blank.PersonnelNumber = "100";
            Assert.True(db.UpdateEmployee(blank));
            Assert.Equal(blank.Id.ToString(), db.GetEmployee(blank.Id).PersonnelNumber);
            Assert.Equal("100", db.GetEmployee(first.Id).PersonnelNumber);
        }

        [Fact]
        public void AdditionalVacationTemplates_AddListDelete_DuplicateNameRefused()
        {
            var db = Start();
            var template = new AdditionalVacationTemplate { Name = "Вредность", Days = 7 };
            Assert.True(db.AddAdditionalVacationTemplate(template));
            Assert.True(db.AddAdditionalVacationTemplate(new AdditionalVacationTemplate { Name = "Стаж", Days = 2 }));
            // The name alone decides a duplicate; a different day count does not let it in.
            Assert.False(db.AddAdditionalVacationTemplate(new AdditionalVacationTemplate { Name = "Вредность", Days = 3 }));
            Assert.Equal(new[] { ("Вредность", 7), ("Стаж", 2) }, db.GetAdditionalVacationTemplates().Select(t => (t.Name, t.Days)));

            Assert.True(db.DeleteAdditionalVacationTemplate(template.Id));
            Assert.Equal(new[] { "Стаж" }, db.GetAdditionalVacationTemplates().Select(t => t.Name));
        }

        // ---------- задача 7: отпуска и использованные дни ----------

        [Fact]
        public void Vacations_AddUpdateDelete_CountUsedAndAvailableDays()
        {
            var db = Start();
            var (_, _, emp) = Staff(db);
            // Read from the stored employee, because the "A:id:n" part of the breakdown must
            // reference the saved additional vacation Id.
            int avId = db.GetEmployee(emp.Id).AdditionalVacations.Single().Id;
            // как сохраняет MainViewModel: основные, дополнительные (с названием) и дни на дорогу
            var vacation = NewVacation(emp.Id, new DateTime(Year, 6, 1), 15, $"M:10,A:{avId}:3:Ненормированный день,T:2");
            vacation.IncludesTravelDays = true;
            Assert.True(db.AddVacation(vacation));
            var stored = db.GetVacationById(vacation.Id);
            Assert.Equal((emp.Id, "Орлов Олег Олегович", new DateTime(Year, 6, 15), true),
                (stored.EmployeeId, stored.EmployeeName, stored.EndDate, stored.IncludesTravelDays));
            // Only main and additional days count as used: 10 + 3 = 13; the 2 travel days are not
            // counted.
            Assert.Equal(13, db.GetEmployeeUsedVacationDays(emp.Id, Year));
            // Available = yearly days 28 + additional 5 − used 13 = 20.
            Assert.Equal(28 + 5 - 13, db.GetEmployeeAvailableVacationDays(emp.Id, Year));

            vacation.Breakdown = "M:7";
            vacation.Duration = 7;
            vacation.EndDate = vacation.StartDate.AddDays(6);
            // After the update the used days are recounted from the new breakdown: 7.
            Assert.True(db.UpdateVacation(vacation));
            Assert.Equal(7, db.GetVacationById(vacation.Id).Duration);
            Assert.Equal(7, db.GetEmployeeUsedVacationDays(emp.Id, Year));

            Assert.True(db.DeleteVacation(vacation.Id));
            Assert.Empty(db.GetVacations());
            Assert.Equal(0, db.GetEmployeeUsedVacationDays(emp.Id, Year));
            // A second delete of the same Id returns false.
            Assert.False(db.DeleteVacation(vacation.Id));
            // The only employee in this database is emp, so emp.Id + 1 refers to no one and the
            // add is refused.
            Assert.False(db.AddVacation(NewVacation(emp.Id + 1, new DateTime(Year, 6, 1), 5, "M:5")));
        }

        [Fact]
        public void Vacations_MovedToAnotherYear_RecountsBothYears()
        {
            var db = Start();
            var (_, _, emp) = Staff(db);
            // December 1 to December 10 of Year, so all 10 days are counted in Year.
            var moved = NewVacation(emp.Id, new DateTime(Year, 12, 1), 10, "M:10");
            Assert.True(db.AddVacation(moved));
            Assert.True(db.AddVacation(NewVacation(emp.Id, new DateTime(Year, 3, 1), 5, "M:5")));
            Assert.Equal(15, db.GetEmployeeUsedVacationDays(emp.Id, Year));

            moved.StartDate = new DateTime(Year + 1, 1, 10);
            moved.EndDate = moved.StartDate.AddDays(9);
            // Moving the vacation into the next year must recount both years: 15 − 10 = 5 left in
            // Year, 10 in Year + 1.
            Assert.True(db.UpdateVacation(moved));
            Assert.Equal(5, db.GetEmployeeUsedVacationDays(emp.Id, Year));
            Assert.Equal(10, db.GetEmployeeUsedVacationDays(emp.Id, Year + 1));
            // у сотрудника остаются дни года, в котором отпуск теперь стоит
            Assert.Equal(10, db.GetEmployee(emp.Id).UsedDays);
        }

        [Fact]
        public void TravelDays_MarkedUsedAndCleared()
        {
            var db = Start();
            var (_, _, emp) = Staff(db);
            // A new employee starts with the travel-days flag cleared.
            Assert.False(db.IsTravelDaysUsed(emp.Id));
            Assert.True(db.UpdateEmployeeTravelDaysUsed(emp.Id, true));
            Assert.True(db.IsTravelDaysUsed(emp.Id));
            // The flag set through the dedicated update is also seen on the loaded employee.
            Assert.True(db.GetEmployee(emp.Id).TravelDaysUsed);
            Assert.True(db.UpdateEmployeeTravelDaysUsed(emp.Id, false));
            Assert.False(db.IsTravelDaysUsed(emp.Id));
        }

        // ---------- задача 9: праздники ----------

        [Fact]
        public void Holidays_AddEditDelete_OneHolidayPerDate()
        {
            var db = Start();
            Assert.True(db.AddHoliday(new Holiday { Date = new DateTime(Year, 1, 1), Comment = "Новый год" }));
            Assert.True(db.AddHoliday(new Holiday { Date = new DateTime(Year, 5, 1), Comment = "День труда" }));
            // A second holiday on an existing date is refused, whatever its comment.
            Assert.False(db.AddHoliday(new Holiday { Date = new DateTime(Year, 1, 1), Comment = "Второй" }));

            var holiday = db.GetHolidays().First();
            holiday.Date = new DateTime(Year, 1, 2);
            holiday.Comment = "Новогодние каникулы";
            Assert.True(db.UpdateHoliday(holiday));
            // After moving the first holiday to January 2, the list is still compared in date
            // order.
            Assert.Equal(new[] { (new DateTime(Year, 1, 2), "Новогодние каникулы"), (new DateTime(Year, 5, 1), "День труда") },
                db.GetHolidays().Select(h => (h.Date, h.Comment)));

            Assert.True(db.DeleteHoliday(holiday.Id));
            Assert.Equal(new[] { "День труда" }, db.GetHolidays().Select(h => h.Comment));
        }

        // ---------- задача 10: процент отпусков по месяцам ----------

        [Fact]
        public void VacationPercentages_TwelveDefaults_AnUpdateKeptAtTheNextStart()
        {
            var db = Start();
            // ToDictionary throws on a repeated month name, so this also checks that each month
            // appears once.
            var defaults = db.GetVacationPercentages().ToDictionary(p => p.Month, p => p.Percentage);
            Assert.Equal(12, defaults.Count);
            Assert.Equal((10, 40, 15), (defaults["Январь"], defaults["Июль"], defaults["Декабрь"]));

            // The row is chosen by month name; no Id is given.
            Assert.True(db.UpdateVacationPercentage(new VacationPercentage { Month = "Июль", Percentage = 55 }));
            var after = Start().GetVacationPercentages();
            // Still 12 rows after a restart, so the defaults are not added again over the saved
            // ones.
            Assert.Equal(12, after.Count);
            Assert.Equal(55, after.Single(p => p.Month == "Июль").Percentage);
        }
    }
}
