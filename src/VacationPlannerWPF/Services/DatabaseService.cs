/*
 * Keeps the vacation planner's data in a local SQLite file and offers synchronous create, read,
 * update and delete methods for company details, departments, positions with their shifts,
 * employees, vacations, holidays, monthly percentages, and additional-vacation entries and
 * templates. The constructor builds the file path, creates the schema and the default month rows,
 * and on the first construction in a process fills an empty database with sample records. Data
 * access goes through short-lived connections opened per call from one shared connection string.
 * Multi-step changes run inside a transaction. Adding, editing or deleting a vacation recomputes
 * the employee's used days for the affected start year, in both employees.used_days and
 * vacation_usage. Most write and single-row methods turn errors into false, null or an empty
 * object, while the list readers let exceptions reach the caller.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VacationPlannerWPF.Models;

namespace VacationPlannerWPF.Services
{
    /// <summary>
    /// Holds only the connection string and two seeding flags, so instances are cheap to create;
    /// each database operation opens, uses and disposes its own SqliteConnection rather than
    /// sharing one across calls.
    /// </summary>
    public class DatabaseService : IDisposable
    {
        /// <summary>
        /// Set once in the constructor as a plain Data Source string and never changed;
        /// GetConnectionString returns this same value to outside code.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// A per-instance flag that always starts as false on a new instance, so the constructor's
        /// seeding decision rests on the static _isFirstRun and the emptiness check.
        /// </summary>
        private bool _testDataAdded = false;
        /// <summary>
        /// Static, so it is shared by every instance in the process. It becomes false only after a
        /// constructor has called AddTestData, and from then on later instances skip both the
        /// emptiness query and seeding. While the database already holds data it stays true, so
        /// each new instance repeats the emptiness query.
        /// </summary>
        private static bool _isFirstRun = true;

        /// <summary>
        /// Prepares the folder and connection string, runs the idempotent schema setup, and then
        /// seeds sample data when this is the first seeding attempt in the process and the database
        /// has no employees, vacations or departments.
        /// </summary>
        public DatabaseService()
        {
            // The file lives in a subfolder of the user's roaming application data folder, so
            // every instance, and every run of the program by the same user, opens the same
            // database file.
            string dbPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "VacationPlannerWPF1",
                "vacation_planner.db");

            // Directory.CreateDirectory also creates any missing parent folders. The folder has to
            // exist before opening, while the database file itself is created by SQLite the first
            // time a connection opens it.
            string directoryPath = Path.GetDirectoryName(dbPath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            _connectionString = $"Data Source={dbPath}";
            // Runs on every construction. Tables and indexes use IF NOT EXISTS and the month rows
            // use INSERT OR IGNORE, so repeating it leaves existing data as it is.
            InitializeDatabase();

            // Добавляем тестовые данные если база пустая
            if (_isFirstRun && IsDatabaseEmpty() && !_testDataAdded)
            {
                // AddTestData catches and logs its own errors, so a failed seed does not make the
                // constructor throw; the flags below are set whether or not the seed succeeded.
                AddTestData();
                _testDataAdded = true;
                _isFirstRun = false;
            }
        }

        /// <summary>
        /// Uses one connection for the schema script and the default rows; the connection is
        /// disposed when the method returns.
        /// </summary>
        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            CreateTables(connection);
            AddDefaultData(connection);
        }

        /// <summary>
        /// Called on every startup. Each statement is CREATE ... IF NOT EXISTS, so repeating the
        /// script leaves existing tables, rows and indexes untouched. For the same reason, edits to
        /// a column list here only reach newly created database files, not tables that already
        /// exist.
        /// </summary>
        private void CreateTables(SqliteConnection connection)
        {
            var command = connection.CreateCommand();
            // The provider runs the semicolon-separated statements one after another in a single
            // ExecuteNonQuery. vacation_usage names employees before employees is created, which
            // SQLite accepts because it resolves foreign key targets only when it enforces them.
            // The CASCADE and SET NULL actions take effect only on connections that enabled
            // foreign keys. Vacation and holiday dates are TEXT in yyyy-MM-dd form, so string
            // comparison, ORDER BY and strftime all follow calendar order.
            command.CommandText = @"
        CREATE TABLE IF NOT EXISTS company_data (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL,
            director TEXT NOT NULL,
            director_position TEXT
        );

        CREATE TABLE IF NOT EXISTS departments (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL UNIQUE
        );

        CREATE TABLE IF NOT EXISTS positions (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL,
            vacation_days INTEGER DEFAULT 28,
            department_id INTEGER,
            shift_count INTEGER DEFAULT 1,
            FOREIGN KEY (department_id) REFERENCES departments (id) ON DELETE CASCADE
        );

        CREATE TABLE IF NOT EXISTS vacation_usage (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            employee_id INTEGER NOT NULL,
            year INTEGER NOT NULL,
            used_days INTEGER DEFAULT 0,
            FOREIGN KEY (employee_id) REFERENCES employees (id) ON DELETE CASCADE,
            UNIQUE(employee_id, year)
        );

        CREATE TABLE IF NOT EXISTS shifts (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL,
            position_id INTEGER NOT NULL,
            shift_number INTEGER NOT NULL,
            description TEXT,
            FOREIGN KEY (position_id) REFERENCES positions (id) ON DELETE CASCADE,
            UNIQUE(position_id, shift_number)
        );

        CREATE TABLE IF NOT EXISTS employees (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            personnel_number TEXT UNIQUE,
            name TEXT NOT NULL,
            department_id INTEGER,
            position_id INTEGER,
            shift_id INTEGER,
            vacation_days INTEGER DEFAULT 28,
            used_days INTEGER DEFAULT 0,
            position_shift_count INTEGER DEFAULT 1,
            travel_days INTEGER DEFAULT 0,
            travel_days_used INTEGER DEFAULT 0,
            FOREIGN KEY (department_id) REFERENCES departments (id) ON DELETE SET NULL,
            FOREIGN KEY (position_id) REFERENCES positions (id) ON DELETE SET NULL,
            FOREIGN KEY (shift_id) REFERENCES shifts (id) ON DELETE SET NULL
        );

       CREATE TABLE IF NOT EXISTS vacations (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            employee_id INTEGER NOT NULL,
            start_date TEXT NOT NULL,
            end_date TEXT NOT NULL,
            status TEXT DEFAULT 'approved',
            duration INTEGER,
            employee_name TEXT,
            department TEXT,
            position TEXT,
            type INTEGER DEFAULT 0,
            reason TEXT,
            includes_travel_days INTEGER DEFAULT 0,
            additional_vacation_id INTEGER,
            breakdown TEXT,
            FOREIGN KEY (employee_id) REFERENCES employees (id) ON DELETE CASCADE
        );

        CREATE TABLE IF NOT EXISTS holidays (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            date TEXT NOT NULL UNIQUE,
            comment TEXT
        );

        CREATE TABLE IF NOT EXISTS vacation_percentages (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            month TEXT NOT NULL UNIQUE,
            percentage INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS additional_vacations (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            employee_id INTEGER NOT NULL,
            name TEXT NOT NULL,
            days INTEGER NOT NULL,
            FOREIGN KEY (employee_id) REFERENCES employees (id) ON DELETE CASCADE
        );

    CREATE TABLE IF NOT EXISTS additional_vacation_templates (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        name TEXT NOT NULL UNIQUE,
        days INTEGER NOT NULL
    );

        CREATE INDEX IF NOT EXISTS idx_vacations_employee ON vacations(employee_id);
        CREATE INDEX IF NOT EXISTS idx_vacations_date ON vacations(start_date, end_date);
        CREATE INDEX IF NOT EXISTS idx_employees_department ON employees(department_id);
        CREATE INDEX IF NOT EXISTS idx_employees_position ON employees(position_id);
        CREATE INDEX IF NOT EXISTS idx_employees_shift ON employees(shift_id);
        CREATE INDEX IF NOT EXISTS idx_holidays_date ON holidays(date);
        CREATE INDEX IF NOT EXISTS idx_positions_department ON positions(department_id);
        CREATE INDEX IF NOT EXISTS idx_shifts_position ON shifts(position_id);
        CREATE INDEX IF NOT EXISTS idx_shifts_position_number ON shifts(position_id, shift_number);
        CREATE INDEX IF NOT EXISTS idx_vacation_usage_employee_year ON vacation_usage(employee_id, year);
    ";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Seeds only the month percentages; the sample departments, employees and vacations come
        /// from the constructor's AddTestData path instead.
        /// </summary>
        private void AddDefaultData(SqliteConnection connection)
        {
            AddDefaultVacationPercentages(connection);
        }

        /// <summary>
        /// Inserts twelve rows keyed by month name, a UNIQUE column. INSERT OR IGNORE skips any
        /// month already present, so percentages changed through UpdateVacationPercentage survive
        /// restarts rather than being reset here.
        /// </summary>
        private void AddDefaultVacationPercentages(SqliteConnection connection)
        {
            // These month strings are the keys UpdateVacationPercentage matches by exact text, so
            // callers have to pass the same spelling to change a month.
            var percentages = new[]
            {
                ("Январь", 10), ("Февраль", 15), ("Март", 20), ("Апрель", 25),
                ("Май", 30), ("Июнь", 35), ("Июль", 40), ("Август", 45),
                ("Сентябрь", 40), ("Октябрь", 35), ("Ноябрь", 25), ("Декабрь", 15)
            };

            foreach (var (month, percentage) in percentages)
            {
                // A new command per row keeps each INSERT's parameter list to exactly @month and
                // @percentage; reusing one command would mean clearing its parameters between
                // rows.
                var command = connection.CreateCommand();
                command.CommandText = "INSERT OR IGNORE INTO vacation_percentages (month, percentage) VALUES (@month, @percentage)";
                command.Parameters.AddWithValue("@month", month);
                command.Parameters.AddWithValue("@percentage", percentage);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts as empty only when employees, vacations and departments all have zero rows.
        /// Holidays and month percentages are not checked, since InitializeDatabase fills the
        /// percentages on every start. Any exception, for example a table that cannot be read, is
        /// reported as empty, which leads the constructor to try seeding.
        /// </summary>
        private bool IsDatabaseEmpty()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // One command serves three scalar queries by swapping CommandText; none of them
                // has parameters, so nothing has to be cleared in between.
                var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM employees";
                var employeeCount = Convert.ToInt32(command.ExecuteScalar());

                command.CommandText = "SELECT COUNT(*) FROM vacations";
                var vacationCount = Convert.ToInt32(command.ExecuteScalar());

                command.CommandText = "SELECT COUNT(*) FROM departments";
                var departmentCount = Convert.ToInt32(command.ExecuteScalar());

                // Example: 0 employees, 0 vacations and 2 departments give false, so a database
                // where only departments were entered is not seeded.
                return employeeCount == 0 && vacationCount == 0 && departmentCount == 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Inserts the sample departments, positions with shifts, employees, vacations and holidays
        /// on one connection inside one transaction, so either all sample rows appear or none. The
        /// order matters: positions refer to department ids, employees look up shifts created for
        /// their positions, and vacations refer to employee ids before recomputing usage from the
        /// rows just inserted.
        /// </summary>
        private void AddTestData()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // The transaction wraps every helper below; they receive the connection only, and
                // their commands run on it.
                using var transaction = connection.BeginTransaction();

                try
                {
                    // Добавляем тестовые отделы
                    AddTestDepartments(connection);

                    // Добавляем тестовые должности
                    AddTestPositions(connection);

                    // Добавляем тестовых сотрудников
                    AddTestEmployees(connection);

                    // Добавляем тестовые отпуска
                    AddTestVacations(connection);

                    // Добавляем тестовые праздники
                    AddTestHolidays(connection);

                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    // Rethrowing after the rollback hands the error to the outer catch, which logs
                    // it; the using declarations then dispose the transaction and the connection.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Errors end here, written to the console only, so the constructor continues
                // normally after a failed seed.
                Console.WriteLine($"Ошибка при добавлении тестовых данных: {ex.Message}");
            }
        }

        /// <summary>
        /// Department names are UNIQUE, so INSERT OR IGNORE leaves an existing department alone
        /// instead of failing the whole seed transaction.
        /// </summary>
        private void AddTestDepartments(SqliteConnection connection)
        {
            var departments = new[]
            {
            "ИТ", "Бухгалтерия", "Отдел кадров", "Продажи", "Маркетинг", "Производство"
        };

            foreach (var dept in departments)
            {
                var command = connection.CreateCommand();
                command.CommandText = "INSERT OR IGNORE INTO departments (name) VALUES (@name)";
                command.Parameters.AddWithValue("@name", dept);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each tuple holds a name, annual vacation days, a department id and a shift count. The
        /// department id is numbered in the order in which AddTestDepartments inserts the
        /// department names.
        /// </summary>
        private void AddTestPositions(SqliteConnection connection)
        {
            var positions = new[]
            {
            ("Разработчик", 28, 1, 1),          // ИТ
            ("Тестировщик", 28, 1, 1),          // ИТ
            ("Главный бухгалтер", 35, 2, 1),    // Бухгалтерия
            ("Бухгалтер", 28, 2, 1),            // Бухгалтерия
            ("Менеджер по персоналу", 28, 3, 1), // Отдел кадров
            ("Менеджер по продажам", 28, 4, 2), // Продажи
            ("Маркетолог", 28, 5, 1),           // Маркетинг
            ("Инженер", 28, 6, 3)               // Производство
        };

            // Each position is inserted and then immediately given its shifts, because
            // CreateShiftsForPosition needs the id generated by that insert.
            foreach (var (name, vacationDays, deptId, shiftCount) in positions)
            {
                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT INTO positions (name, vacation_days, department_id, shift_count) 
                    VALUES (@name, @vacation_days, @department_id, @shift_count)";
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@vacation_days", vacationDays);
                command.Parameters.AddWithValue("@department_id", deptId);
                command.Parameters.AddWithValue("@shift_count", shiftCount);
                command.ExecuteNonQuery();

                // Получаем ID созданной должности и создаем смены
                command.CommandText = "SELECT last_insert_rowid()";
                // last_insert_rowid returns the id generated on this same connection by the INSERT
                // just above. The reused command still carries the INSERT's parameters, but the
                // SELECT has no placeholders, so they are not used.
                var positionId = Convert.ToInt32(command.ExecuteScalar());

                // Создаем смены для этой должности
                CreateShiftsForPosition(connection, positionId, shiftCount, name);
            }
        }

        /// <summary>
        /// Inserts shift_number 1 through shiftCount for the given position, so a count of 0 or
        /// less inserts nothing. Example: shiftCount 3 gives rows numbered 1, 2 and 3, each named
        /// from its number with a description naming the position; shiftCount 1 gives one row whose
        /// description marks it as the main shift. UNIQUE(position_id, shift_number) makes a second
        /// call for the same numbers fail, which is why UpdatePosition deletes the old shifts
        /// before calling this.
        /// </summary>
        private void CreateShiftsForPosition(SqliteConnection connection, int positionId, int shiftCount, string positionName)
        {
            for (int i = 1; i <= shiftCount; i++)
            {
                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT INTO shifts (name, position_id, shift_number, description) 
                    VALUES (@name, @position_id, @shift_number, @description)";

                // With a single shift both branches give the same name, because i is 1; only the
                // description differs between the single-shift and multi-shift cases.
                string shiftName = shiftCount == 1 ? "Смена 1" : $"Смена {i}";
                string description = shiftCount == 1 ? $"Основная смена для {positionName}" : $"{shiftName} для {positionName}";

                command.Parameters.AddWithValue("@name", shiftName);
                command.Parameters.AddWithValue("@position_id", positionId);
                command.Parameters.AddWithValue("@shift_number", i);
                command.Parameters.AddWithValue("@description", description);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each tuple holds a personnel number, a name, a department id, a position id, a shift
        /// number within that position and the vacation days. The shift number is not a shift id:
        /// the INSERT turns it into one with a subquery on (position_id, shift_number), which
        /// yields NULL if the position has no shift with that number.
        /// </summary>
        private void AddTestEmployees(SqliteConnection connection)
        {
            var employees = new[]
            {
            ("001", "Иванов Иван Иванович", 1, 1, 1, 28),
            ("002", "Петров Петр Петрович", 1, 2, 1, 28),
            ("003", "Сидорова Мария Ивановна", 2, 3, 1, 35),
            ("004", "Козлова Анна Сергеевна", 2, 4, 1, 28),
            ("005", "Смирнов Сергей Владимирович", 3, 5, 1, 28),
            ("006", "Новикова Ольга Дмитриевна", 4, 6, 1, 28),
            ("007", "Кузнецов Дмитрий Александрович", 5, 7, 1, 28),
            ("008", "Попова Елена Викторовна", 6, 8, 1, 28)
        };

            // Номер смены — в пределах должности сотрудника: сохраняем id смены с этим номером
            foreach (var (number, name, deptId, posId, shiftNumber, vacationDays) in employees)
            {
                // The subquery runs inside the same INSERT, so it sees the shifts created by
                // AddTestPositions earlier in this transaction.
                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT INTO employees (personnel_number, name, department_id, position_id, shift_id, vacation_days)
                    VALUES (@personnel_number, @name, @department_id, @position_id,
                            (SELECT id FROM shifts WHERE position_id = @position_id AND shift_number = @shift_number), @vacation_days)";
                command.Parameters.AddWithValue("@personnel_number", number);
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@department_id", deptId);
                command.Parameters.AddWithValue("@position_id", posId);
                command.Parameters.AddWithValue("@shift_number", shiftNumber);
                command.Parameters.AddWithValue("@vacation_days", vacationDays);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates sample approved vacations for three employees in the next calendar year, so the
        /// sample data lies ahead of whenever the program first runs. The durations are given
        /// directly rather than computed from the dates. After each insert the usage for the start
        /// year is recomputed, as in AddVacation, so employees.used_days and vacation_usage match
        /// the inserted rows.
        /// </summary>
        private void AddTestVacations(SqliteConnection connection)
        {
            // Taken from the local clock at seeding time; AddTestHolidays uses the same next year.
            int nextYear = DateTime.Now.Year + 1;

            var vacations = new[]
            {
            (1, new DateTime(nextYear, 6, 1), new DateTime(nextYear, 6, 14), "approved", 14),
            (2, new DateTime(nextYear, 7, 15), new DateTime(nextYear, 7, 28), "approved", 14),
            (3, new DateTime(nextYear, 8, 1), new DateTime(nextYear, 9, 1), "approved", 32)
        };

            foreach (var (empId, start, end, status, duration) in vacations)
            {
                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT INTO vacations (employee_id, start_date, end_date, status, duration)
                    VALUES (@employee_id, @start_date, @end_date, @status, @duration)";
                command.Parameters.AddWithValue("@employee_id", empId);
                // Stored as yyyy-MM-dd text, the form UpdateVacationUsageForYear reads with
                // strftime('%Y', start_date) when it picks the vacations of a year.
                command.Parameters.AddWithValue("@start_date", start.ToString("yyyy-MM-dd"));
                command.Parameters.AddWithValue("@end_date", end.ToString("yyyy-MM-dd"));
                command.Parameters.AddWithValue("@status", status);
                command.Parameters.AddWithValue("@duration", duration);
                command.ExecuteNonQuery();

                // Учитываем использованные дни за год, как в AddVacation
                UpdateVacationUsageForYear(connection, new Vacation { EmployeeId = empId }, start.Year);
            }
        }

        /// <summary>
        /// Inserts the sample public holidays for the next calendar year, one row per date.
        /// </summary>
        private void AddTestHolidays(SqliteConnection connection)
        {
            int nextYear = DateTime.Now.Year + 1;

            var holidays = new[]
            {
            (new DateTime(nextYear, 1, 1), "Новый год"),
            (new DateTime(nextYear, 1, 7), "Рождество"),
            (new DateTime(nextYear, 3, 8), "Международный женский день"),
            (new DateTime(nextYear, 5, 1), "День труда"),
            (new DateTime(nextYear, 5, 9), "День Победы"),
            (new DateTime(nextYear, 6, 12), "День России"),
            (new DateTime(nextYear, 11, 4), "День народного единства")
        };

            foreach (var (date, comment) in holidays)
            {
                var command = connection.CreateCommand();
                // holidays.date is UNIQUE, so INSERT OR IGNORE skips any date that is already
                // stored, for instance one the user entered earlier.
                command.CommandText = @"
                    INSERT OR IGNORE INTO holidays (date, comment) 
                    VALUES (@date, @comment)";
                command.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd"));
                command.Parameters.AddWithValue("@comment", comment);
                command.ExecuteNonQuery();
            }
        }

        // Методы для работы с данными компании
        public CompanyData GetCompanyData()
        {
            // The company record is always the row with id 1, the row SaveCompanyData writes. A
            // missing row or any error gives a new CompanyData() instance, so callers receive an
            // object rather than null.
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
                    SELECT id, name, director, director_position 
                    FROM company_data 
                    WHERE id = 1";

                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // name and director are NOT NULL in the schema and are read directly;
                    // director_position may be NULL and then becomes an empty string.
                    return new CompanyData
                    {
                        Id = reader.GetInt32(0),
                        Name = reader.GetString(1),
                        Director = reader.GetString(2),
                        DirectorPosition = reader.IsDBNull(3) ? string.Empty : reader.GetString(3)
                    };
                }
                else
                {
                    return new CompanyData(); // Возвращаем пустой объект
                }
            }
            catch
            {
                return new CompanyData();
            }
        }

        /// <summary>
        /// INSERT OR REPLACE with the fixed id 1 keeps at most one company row: the first save
        /// inserts it and later saves replace it whole. Returns true when SQLite reports an
        /// affected row; any exception, including a null Name or Director, gives false.
        /// </summary>
        public bool SaveCompanyData(CompanyData companyData)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT OR REPLACE INTO company_data 
                    (id, name, director, director_position) 
                    VALUES (1, @Name, @Director, @DirectorPosition)";

                command.Parameters.AddWithValue("@Name", companyData.Name);
                command.Parameters.AddWithValue("@Director", companyData.Director);
                // A null DirectorPosition is stored as an empty string; GetCompanyData also maps
                // NULL to empty, so both read back the same way.
                command.Parameters.AddWithValue("@DirectorPosition", companyData.DirectorPosition ?? string.Empty);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        // Методы для работы с позициями
        public List<Department> GetDepartments()
        {
            // Builds the department list in name order, then fills each department's Positions
            // through GetPositionsByDepartment, which opens its own connection and loads each
            // position's shifts on yet another. The query count therefore grows as one here, plus
            // one per department, plus one per position. There is no catch, so a database error
            // reaches the caller.
            var departments = new List<Department>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            // Загружаем отделы
            var deptCommand = connection.CreateCommand();
            // ORDER BY name uses SQLite's default BINARY collation, which compares character codes
            // rather than a culture-aware alphabet.
            deptCommand.CommandText = "SELECT id, name FROM departments ORDER BY name";

            using var deptReader = deptCommand.ExecuteReader();
            while (deptReader.Read())
            {
                var department = new Department
                {
                    Id = deptReader.GetInt32(0),
                    Name = deptReader.GetString(1),
                    Positions = new System.Collections.ObjectModel.ObservableCollection<Position>()
                };
                departments.Add(department);
            }

            // Загружаем должности для каждого отдела
            foreach (var department in departments)
            {
                // Positions are loaded only after all departments are read, and each call uses a
                // separate connection, so the open reader above does not block these queries.
                foreach (var position in GetPositionsByDepartment(department.Id))
                {
                    department.Positions.Add(position);
                }
            }

            return departments;
        }

        /// <summary>
        /// Rejects a name that already exists by counting matches first and returning false. The
        /// UNIQUE constraint would also reject it, though as an exception, which the catch turns
        /// into false too. On success the generated id is written into department.Id, so the
        /// caller's object can be used straight away in later calls.
        /// </summary>
        public bool AddDepartment(Department department)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM departments WHERE name = @name";
                command.Parameters.AddWithValue("@name", department.Name);
                var count = Convert.ToInt32(command.ExecuteScalar());

                if (count > 0)
                {
                    return false;
                }

                command.CommandText = "INSERT INTO departments (name) VALUES (@name)";
                // The same command object still carries the SELECT's @name parameter, so the list
                // is cleared before adding it again for the INSERT.
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@name", department.Name);

                var result = command.ExecuteNonQuery() > 0;

                if (result)
                {
                    command.CommandText = "SELECT last_insert_rowid()";
                    // The SELECT has no placeholders, so the @name parameter left on the command
                    // is not used.
                    department.Id = Convert.ToInt32(command.ExecuteScalar());
                }

                return result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Renames by id. Returns false when no row has that id and also when the new name collides
        /// with another department's UNIQUE name, the latter through the exception handler.
        /// </summary>
        public bool UpdateDepartment(Department department)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = "UPDATE departments SET name = @name WHERE id = @id";
                command.Parameters.AddWithValue("@name", department.Name);
                command.Parameters.AddWithValue("@id", department.Id);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears department_id on the department's employees and then deletes the department, both
        /// in one transaction. With foreign keys enabled, ON DELETE CASCADE removes the
        /// department's positions and, through them, their shifts. The ON DELETE SET NULL clauses
        /// on employees then clear position_id and shift_id for people in those positions. Returns
        /// true only when a department row was deleted.
        /// </summary>
        public bool DeleteDepartment(int departmentId)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // Включаем поддержку внешних ключей
                var fkCommand = connection.CreateCommand();
                fkCommand.CommandText = "PRAGMA foreign_keys = ON";
                fkCommand.ExecuteNonQuery();

                // Начинаем транзакцию для согласованности данных
                using var transaction = connection.BeginTransaction();

                try
                {
                    // Сначала обновляем сотрудников, чтобы убрать ссылку на отдел
                    var updateEmployeesCommand = connection.CreateCommand();
                    updateEmployeesCommand.CommandText = @"
                        UPDATE employees 
                        SET department_id = NULL 
                        WHERE department_id = @departmentId";
                    updateEmployeesCommand.Parameters.AddWithValue("@departmentId", departmentId);
                    // This gives the same result as the ON DELETE SET NULL clause on
                    // employees.department_id, done explicitly inside the same transaction before
                    // the department row goes away.
                    updateEmployeesCommand.ExecuteNonQuery();

                    // Затем удаляем отдел (должности удалятся автоматически благодаря ON DELETE CASCADE)
                    var deleteCommand = connection.CreateCommand();
                    deleteCommand.CommandText = "DELETE FROM departments WHERE id = @id";
                    deleteCommand.Parameters.AddWithValue("@id", departmentId);
                    // The count covers only the departments row; rows removed by the cascade are
                    // not included.
                    var result = deleteCommand.ExecuteNonQuery();

                    // Коммитим транзакцию
                    transaction.Commit();

                    // An unknown id commits an empty change and returns false.
                    return result > 0;
                }
                catch (Exception ex)
                {
                    // Откатываем транзакцию в случае ошибки
                    transaction.Rollback();
                    // Errors inside the transaction are rolled back and logged. Errors before it,
                    // such as a failed open, reach the outer handler, which also logs and returns
                    // false.
                    System.Console.WriteLine($"Ошибка при удалении отдела в транзакции: {ex.Message}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Ошибка при удалении отдела: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the department's positions in name order, each with its shifts from
        /// GetShiftsByPosition on a separate connection. department_id is read without a NULL check
        /// because the WHERE clause matches it to a concrete value, so no NULL can appear in these
        /// rows. There is no catch, so errors reach the caller.
        /// </summary>
        public List<Position> GetPositionsByDepartment(int departmentId)
        {
            var positions = new List<Position>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT id, name, vacation_days, department_id, shift_count
                FROM positions 
                WHERE department_id = @departmentId
                ORDER BY name";
            command.Parameters.AddWithValue("@departmentId", departmentId);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var position = new Position
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    VacationDays = reader.GetInt32(2),
                    DepartmentId = reader.GetInt32(3),
                    ShiftCount = reader.GetInt32(4)
                };

                // Загружаем смены для этой должности
                var shifts = GetShiftsByPosition(position.Id);
                // The shift list is wrapped in a new ObservableCollection, so the model does not
                // share the list returned by GetShiftsByPosition.
                position.Shifts = new System.Collections.ObjectModel.ObservableCollection<Shift>(shifts);

                positions.Add(position);
            }

            return positions;
        }

        /// <summary>
        /// Returns every position, including those without a department: the LEFT JOIN keeps them,
        /// with DepartmentId 0 and an empty DepartmentName.
        /// </summary>
        public List<Position> GetPositions()
        {
            var positions = new List<Position>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Sorted by department name and then position name; NULL department names sort first
            // in ascending order in SQLite, so positions without a department lead the list.
            command.CommandText = @"
                SELECT p.id, p.name, p.vacation_days, p.department_id, d.name as department_name, p.shift_count
                FROM positions p
                LEFT JOIN departments d ON p.department_id = d.id
                ORDER BY d.name, p.name";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var position = new Position
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    VacationDays = reader.GetInt32(2),
                    DepartmentId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    DepartmentName = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    ShiftCount = reader.GetInt32(5)
                };

                // Загружаем смены для этой должности
                var shifts = GetShiftsByPosition(position.Id);
                position.Shifts = new System.Collections.ObjectModel.ObservableCollection<Shift>(shifts);

                positions.Add(position);
            }

            return positions;
        }

        /// <summary>
        /// Inserts the position, creates its shifts 1 to ShiftCount through
        /// CreateShiftsForPosition, and reloads those shifts into position.Shifts, all in one
        /// transaction, so a failure leaves neither the position nor any shifts behind. On success
        /// position.Id and position.Shifts are set on the caller's object. Errors are rolled back,
        /// rethrown to the outer catch and returned as false.
        /// </summary>
        public bool AddPosition(Position position)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // The transaction covers both the position row and its shift rows, which
                // CreateShiftsForPosition inserts on this same connection.
                using var transaction = connection.BeginTransaction();

                try
                {
                    var command = connection.CreateCommand();
                    command.CommandText = @"
                INSERT INTO positions (name, vacation_days, department_id, shift_count) 
                VALUES (@name, @vacation_days, @department_id, @shift_count)";
                    command.Parameters.AddWithValue("@name", position.Name);
                    command.Parameters.AddWithValue("@vacation_days", position.VacationDays);
                    command.Parameters.AddWithValue("@department_id", position.DepartmentId);
                    command.Parameters.AddWithValue("@shift_count", position.ShiftCount);

                    // A successful INSERT reports one row, so result is true in the normal case,
                    // and the shift steps below depend on it.
                    var result = command.ExecuteNonQuery() > 0;

                    if (result)
                    {
                        // Получаем ID созданной должности
                        command.CommandText = "SELECT last_insert_rowid()";
                        // The id has to be known before creating shifts, since every shift row
                        // stores it in position_id.
                        position.Id = Convert.ToInt32(command.ExecuteScalar());

                        // Создаем смены для новой должности
                        CreateShiftsForPosition(connection, position.Id, position.ShiftCount, position.Name);

                        // Загружаем созданные смены в модель
                        var shifts = new List<Shift>();
                        var shiftCommand = connection.CreateCommand();
                        shiftCommand.Transaction = transaction;
                        // The shifts are read back rather than built in memory so that the models
                        // carry the ids SQLite generated.
                        shiftCommand.CommandText = @"SELECT id, name, position_id, shift_number, description FROM shifts WHERE position_id = @posId";
                        shiftCommand.Parameters.AddWithValue("@posId", position.Id);

                        using var reader = shiftCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            shifts.Add(new Shift
                            {
                                Id = reader.GetInt32(0),
                                Name = reader.GetString(1),
                                PositionId = reader.GetInt32(2),
                                ShiftNumber = reader.GetInt32(3),
                                Description = reader.IsDBNull(4) ? "" : reader.GetString(4)
                            });
                        }

                        // Устанавливаем смены в позицию
                        position.Shifts = new System.Collections.ObjectModel.ObservableCollection<Shift>(shifts);
                    }

                    // Committed only after the shifts are loaded; any exception before this point
                    // rolls back both the position and its shifts.
                    transaction.Commit();
                    return result;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the position's columns and, only when shift_count changes, rebuilds its shifts
        /// while keeping employees on the same shift numbers, all in one transaction. When the
        /// count is unchanged the existing shifts, their ids and the employee assignments stay as
        /// they are. Returns false for an unknown id or any error.
        /// </summary>
        public bool UpdatePosition(Position position)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                using var transaction = connection.BeginTransaction();

                try
                {
                    // Получаем текущее количество смен должности
                    var getCountCommand = connection.CreateCommand();
                    getCountCommand.Transaction = transaction;
                    getCountCommand.CommandText = "SELECT shift_count FROM positions WHERE id = @id";
                    getCountCommand.Parameters.AddWithValue("@id", position.Id);
                    // The old count is read first because the UPDATE below overwrites it. For an
                    // unknown id ExecuteScalar returns null, Convert.ToInt32 turns that into 0,
                    // the UPDATE then affects no row, and the shift steps are skipped.
                    var oldShiftCount = Convert.ToInt32(getCountCommand.ExecuteScalar());

                    // Обновляем должность
                    var updateCommand = connection.CreateCommand();
                    updateCommand.CommandText = @"
                UPDATE positions 
                SET name = @name, 
                    vacation_days = @vacation_days, 
                    department_id = @department_id,
                    shift_count = @shift_count
                WHERE id = @id";
                    updateCommand.Parameters.AddWithValue("@id", position.Id);
                    updateCommand.Parameters.AddWithValue("@name", position.Name);
                    updateCommand.Parameters.AddWithValue("@vacation_days", position.VacationDays);
                    updateCommand.Parameters.AddWithValue("@department_id", position.DepartmentId);
                    updateCommand.Parameters.AddWithValue("@shift_count", position.ShiftCount);

                    // result is false when no position has this id; then nothing else changes and
                    // the empty transaction is committed.
                    var result = updateCommand.ExecuteNonQuery() > 0;

                    // Если количество смен изменилось, обновляем смены
                    if (result && oldShiftCount != position.ShiftCount)
                    {
                        // Запоминаем номера смен сотрудников должности: после пересоздания смен они остаются в сменах с теми же номерами
                        var employeeShifts = new List<(int employeeId, int shiftNumber)>();
                        var employeeShiftsCommand = connection.CreateCommand();
                        employeeShiftsCommand.Transaction = transaction;
                        // Joining through shifts collects every employee whose shift belongs to
                        // this position, keyed by shift number rather than shift id, because the
                        // ids are about to change.
                        employeeShiftsCommand.CommandText = "SELECT e.id, s.shift_number FROM employees e JOIN shifts s ON s.id = e.shift_id WHERE s.position_id = @positionId";
                        employeeShiftsCommand.Parameters.AddWithValue("@positionId", position.Id);
                        // The block closes the reader before the DELETE runs on the same
                        // connection.
                        using (var employeeShiftsReader = employeeShiftsCommand.ExecuteReader())
                        {
                            while (employeeShiftsReader.Read())
                            {
                                employeeShifts.Add((employeeShiftsReader.GetInt32(0), employeeShiftsReader.GetInt32(1)));
                            }
                        }

                        // Удаляем старые смены
                        var deleteShiftsCommand = connection.CreateCommand();
                        // The loop below sets each recorded employee's shift_id explicitly, so the
                        // result does not depend on the ON DELETE SET NULL clause of
                        // employees.shift_id being applied to this delete.
                        deleteShiftsCommand.Transaction = transaction;
                        deleteShiftsCommand.CommandText = "DELETE FROM shifts WHERE position_id = @positionId";
                        deleteShiftsCommand.Parameters.AddWithValue("@positionId", position.Id);
                        deleteShiftsCommand.ExecuteNonQuery();

                        // Создаем новые смены
                        CreateShiftsForPosition(connection, position.Id, position.ShiftCount, position.Name);

                        // Переводим сотрудников в новые смены с прежними номерами (если такого номера больше нет, смена не задана)
                        foreach (var (employeeId, shiftNumber) in employeeShifts)
                        {
                            // One UPDATE per recorded employee; the subquery reads the shifts just
                            // inserted within this transaction on the same connection.
                            var moveEmployeeCommand = connection.CreateCommand();
                            moveEmployeeCommand.Transaction = transaction;
                            moveEmployeeCommand.CommandText = "UPDATE employees SET shift_id = (SELECT id FROM shifts WHERE position_id = @positionId AND shift_number = @shiftNumber) WHERE id = @employeeId";
                            moveEmployeeCommand.Parameters.AddWithValue("@positionId", position.Id);
                            moveEmployeeCommand.Parameters.AddWithValue("@shiftNumber", shiftNumber);
                            moveEmployeeCommand.Parameters.AddWithValue("@employeeId", employeeId);
                            moveEmployeeCommand.ExecuteNonQuery();
                        }

                        // Загружаем обновленные смены в модель
                        var shifts = new List<Shift>();
                        var shiftCommand = connection.CreateCommand();
                        shiftCommand.Transaction = transaction;
                        shiftCommand.CommandText = @"SELECT id, name, position_id, shift_number, description FROM shifts WHERE position_id = @posId";
                        shiftCommand.Parameters.AddWithValue("@posId", position.Id);

                        // Reloaded after the employees are moved so that position.Shifts holds the
                        // new ids that the employees now refer to.
                        using var reader = shiftCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            shifts.Add(new Shift
                            {
                                Id = reader.GetInt32(0),
                                Name = reader.GetString(1),
                                PositionId = reader.GetInt32(2),
                                ShiftNumber = reader.GetInt32(3),
                                Description = reader.IsDBNull(4) ? "" : reader.GetString(4)
                            });
                        }

                        // Обновляем смены в позиции
                        position.Shifts = new System.Collections.ObjectModel.ObservableCollection<Shift>(shifts);
                    }

                    // Reached on every successful path, including the unchanged-count path and the
                    // unknown-id path where result is false.
                    transaction.Commit();
                    return result;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors DeleteDepartment one level down: with foreign keys on, it clears position_id and
        /// shift_id on the position's employees and then deletes the position, whose shifts go with
        /// it by ON DELETE CASCADE, all in one transaction. Employees keep their department.
        /// Returns true only when a position row was deleted; errors are rolled back, logged and
        /// returned as false.
        /// </summary>
        public bool DeletePosition(int positionId)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // Включаем поддержку внешних ключей
                var fkCommand = connection.CreateCommand();
                fkCommand.CommandText = "PRAGMA foreign_keys = ON";
                fkCommand.ExecuteNonQuery();

                // Начинаем транзакцию для согласованности данных
                using var transaction = connection.BeginTransaction();

                try
                {
                    // Сначала обновляем сотрудников, чтобы убрать ссылку на должность
                    var updateEmployeesCommand = connection.CreateCommand();
                    updateEmployeesCommand.CommandText = @"
                        UPDATE employees 
                        SET position_id = NULL, shift_id = NULL 
                        WHERE position_id = @positionId";
                    updateEmployeesCommand.Parameters.AddWithValue("@positionId", positionId);
                    // shift_id is cleared together with position_id because an employee's shift
                    // belongs to the position and is deleted along with it.
                    updateEmployeesCommand.ExecuteNonQuery();

                    // Затем удаляем должность (смены удалятся автоматически благодаря ON DELETE CASCADE)
                    var deleteCommand = connection.CreateCommand();
                    deleteCommand.CommandText = "DELETE FROM positions WHERE id = @id";
                    deleteCommand.Parameters.AddWithValue("@id", positionId);
                    // Counts only the positions row; shift rows removed by the cascade are not
                    // included.
                    var result = deleteCommand.ExecuteNonQuery();

                    // Коммитим транзакцию
                    transaction.Commit();

                    return result > 0;
                }
                catch (Exception ex)
                {
                    // Откатываем транзакцию в случае ошибки
                    transaction.Rollback();
                    System.Console.WriteLine($"Ошибка при удалении должности в транзакции: {ex.Message}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Ошибка при удалении должности: {ex.Message}");
                return false;
            }
        }

        // Методы для работы с сотрудниками
        public List<Employee> GetEmployees()
        {
            // Reads all employees in name order, with department, position and shift names
            // resolved through LEFT JOINs, so employees whose references are NULL or point nowhere
            // still appear with empty names. NULL ids come back as 0, a NULL position_shift_count
            // as 1, and travel_days_used counts as true only when stored as exactly 1. There is no
            // catch, so database errors reach the caller.
            var employees = new List<Employee>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Column order here is the order the mapping below reads by index; adding or moving a
            // column means changing the indexes there and in GetEmployee, which uses the same
            // list.
            command.CommandText = @"
                SELECT e.id, e.personnel_number, e.name, 
                       e.department_id, e.position_id, e.shift_id,
                       d.name as department, p.name as position,
                       s.name as shift_name, e.vacation_days,
                       e.position_shift_count, e.used_days,
                       e.travel_days, e.travel_days_used
                FROM employees e
                LEFT JOIN departments d ON e.department_id = d.id
                LEFT JOIN positions p ON e.position_id = p.id
                LEFT JOIN shifts s ON e.shift_id = s.id
                ORDER BY e.name";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var employee = new Employee
                {
                    Id = reader.GetInt32(0),
                    PersonnelNumber = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Name = reader.GetString(2),
                    DepartmentId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    PositionId = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                    ShiftId = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    Department = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    Position = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    Shift = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    VacationDays = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                    PositionShiftCount = reader.IsDBNull(10) ? 1 : reader.GetInt32(10),
                    UsedDays = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                    TravelDays = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                    TravelDaysUsed = !reader.IsDBNull(13) && reader.GetInt32(13) == 1,
                    AdditionalVacations = new System.Collections.ObjectModel.ObservableCollection<AdditionalVacation>()
                };
                employees.Add(employee);
            }

            // Загружаем доп. отпуска для всех сотрудников сразу
            foreach (var emp in employees)
            {
                // After the main rows are read, each employee's additional vacations are loaded
                // with one more query per employee on the same connection.
                var avCommand = connection.CreateCommand();
                avCommand.CommandText = "SELECT id, name, days FROM additional_vacations WHERE employee_id = @empId";
                avCommand.Parameters.AddWithValue("@empId", emp.Id);
                // A using declaration inside the loop disposes each reader at the end of its
                // iteration, before the next employee's query runs.
                using var avReader = avCommand.ExecuteReader();
                while (avReader.Read())
                {
                    emp.AdditionalVacations.Add(new AdditionalVacation
                    {
                        Id = avReader.GetInt32(0),
                        Name = avReader.GetString(1),
                        Days = avReader.GetInt32(2)
                    });
                }
            }

            return employees;
        }

        /// <summary>
        /// Inserts the employee and their additional vacations in one transaction and writes the
        /// new id into employee.Id. A personnel number that is blank or already taken is replaced:
        /// the row is first inserted with a distinct placeholder so the UNIQUE constraint holds,
        /// then, once the id is known, the number is set to the id as text. Example: a requested
        /// number already used elsewhere and a new id of 42 end with PersonnelNumber "42" on both
        /// the row and the object. Errors roll back, are logged and give false.
        /// </summary>
        public bool AddEmployee(Employee employee)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                using var transaction = connection.BeginTransaction();
                try
                {
                    // Blank covers null, empty and whitespace-only numbers, all of which lead to a
                    // generated number.
                    bool generateNumber = string.IsNullOrWhiteSpace(employee.PersonnelNumber);
                    if (!generateNumber)
                    {
                        var checkCmd = connection.CreateCommand();
                        checkCmd.Transaction = transaction;
                        checkCmd.CommandText = "SELECT COUNT(*) FROM employees WHERE personnel_number = @num";
                        // The check compares the trimmed number, the same value that is inserted,
                        // so leading or trailing spaces cannot make a duplicate look new.
                        checkCmd.Parameters.AddWithValue("@num", employee.PersonnelNumber.Trim());
                        if (Convert.ToInt32(checkCmd.ExecuteScalar()) > 0)
                            generateNumber = true;
                    }

                    string personnelNumberToInsert = employee.PersonnelNumber?.Trim() ?? string.Empty;
                    // A new GUID in compact hex form with a prefix makes a clash with any stored
                    // number practically impossible; the UPDATE below replaces it within the same
                    // transaction, so it is never committed.
                    if (generateNumber)
                        personnelNumberToInsert = "TEMP_" + Guid.NewGuid().ToString("N");

                    var command = connection.CreateCommand();
                    command.CommandText = @"
                INSERT INTO employees (
                    personnel_number, name, department_id, position_id, shift_id, 
                    vacation_days, used_days, position_shift_count, travel_days, travel_days_used
                )
                VALUES (
                    @personnel_number, @name, @department_id, @position_id, @shift_id,
                    @vacation_days, @used_days, @position_shift_count, @travel_days, @travel_days_used
                )";
                    command.Parameters.AddWithValue("@personnel_number", personnelNumberToInsert);
                    command.Parameters.AddWithValue("@name", employee.Name);
                    command.Parameters.AddWithValue("@department_id", employee.DepartmentId);
                    command.Parameters.AddWithValue("@position_id", employee.PositionId);
                    command.Parameters.AddWithValue("@shift_id", employee.ShiftId);
                    command.Parameters.AddWithValue("@vacation_days", employee.VacationDays);
                    command.Parameters.AddWithValue("@used_days", employee.UsedDays);
                    command.Parameters.AddWithValue("@position_shift_count", employee.PositionShiftCount);
                    command.Parameters.AddWithValue("@travel_days", employee.TravelDays);
                    // The flag is stored as 1 or 0; the read methods treat only 1 as true.
                    command.Parameters.AddWithValue("@travel_days_used", employee.TravelDaysUsed ? 1 : 0);

                    var result = command.ExecuteNonQuery() > 0;

                    if (result)
                    {
                        command.CommandText = "SELECT last_insert_rowid()";
                        // The id is read here, before any other INSERT on this connection, because
                        // last_insert_rowid reports only the most recent insert.
                        employee.Id = Convert.ToInt32(command.ExecuteScalar());

                        // Если генерировали номер, обновляем его на основе ID
                        if (generateNumber)
                        {
                            employee.PersonnelNumber = employee.Id.ToString();
                            var updateCmd = connection.CreateCommand();
                            updateCmd.Transaction = transaction;
                            updateCmd.CommandText = @"UPDATE employees SET personnel_number = @num WHERE id = @id";
                            updateCmd.Parameters.AddWithValue("@num", employee.PersonnelNumber);
                            updateCmd.Parameters.AddWithValue("@id", employee.Id);
                            updateCmd.ExecuteNonQuery();
                        }

                        // A null list inserts nothing. The entries' own Id values are not bound
                        // here, so every entry receives a newly generated id.
                        if (employee.AdditionalVacations != null)
                        {
                            foreach (var av in employee.AdditionalVacations)
                            {
                                var avCmd = connection.CreateCommand();
                                avCmd.CommandText = @"
                            INSERT INTO additional_vacations (employee_id, name, days)
                            VALUES (@employee_id, @name, @days)";
                                avCmd.Parameters.AddWithValue("@employee_id", employee.Id);
                                avCmd.Parameters.AddWithValue("@name", av.Name);
                                avCmd.Parameters.AddWithValue("@days", av.Days);
                                avCmd.ExecuteNonQuery();
                            }
                        }
                    }
                    transaction.Commit();
                    return result;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    Console.WriteLine($"Ошибка при добавлении сотрудника: {ex.Message}");
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes all employee columns by id and replaces the employee's additional vacations,
        /// inside one transaction. A blank personnel number, or one already used by a different
        /// employee, is replaced with the employee's id as text, and the replacement is written
        /// into the caller's object as well. Errors roll back, are logged and give false.
        /// </summary>
        public bool UpdateEmployee(Employee employee)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                using var transaction = connection.BeginTransaction();
                try
                {
                    bool generateNumber = string.IsNullOrWhiteSpace(employee.PersonnelNumber);
                    if (!generateNumber)
                    {
                        var checkCmd = connection.CreateCommand();
                        checkCmd.Transaction = transaction;
                        // id != @id leaves out the employee's own row, so saving without changing
                        // the number is not counted as a clash.
                        checkCmd.CommandText = "SELECT COUNT(*) FROM employees WHERE personnel_number = @num AND id != @id";
                        checkCmd.Parameters.AddWithValue("@num", employee.PersonnelNumber.Trim());
                        checkCmd.Parameters.AddWithValue("@id", employee.Id);
                        if (Convert.ToInt32(checkCmd.ExecuteScalar()) > 0)
                            generateNumber = true;
                    }

                    // Example: employee 7 saved with a number another employee already has ends up
                    // with PersonnelNumber "7".
                    if (generateNumber) employee.PersonnelNumber = employee.Id.ToString();

                    var command = connection.CreateCommand();
                    command.CommandText = @"
                UPDATE employees 
                SET personnel_number = @personnel_number, 
                    name = @name, 
                    department_id = @department_id, 
                    position_id = @position_id, 
                    shift_id = @shift_id, 
                    vacation_days = @vacation_days,
                    used_days = @used_days,
                    position_shift_count = @position_shift_count,
                    travel_days = @travel_days,
                    travel_days_used = @travel_days_used
                WHERE id = @id";
                    command.Parameters.AddWithValue("@id", employee.Id);
                    // Not null at this point: a null or blank value set generateNumber above,
                    // which replaced it with the id.
                    command.Parameters.AddWithValue("@personnel_number", employee.PersonnelNumber.Trim());
                    command.Parameters.AddWithValue("@name", employee.Name);
                    // Ids of 0 or less are stored as NULL, matching the 0 that the read methods
                    // return for a NULL reference.
                    command.Parameters.AddWithValue("@department_id", employee.DepartmentId > 0 ? employee.DepartmentId : DBNull.Value);
                    command.Parameters.AddWithValue("@position_id", employee.PositionId > 0 ? employee.PositionId : DBNull.Value);
                    command.Parameters.AddWithValue("@shift_id", employee.ShiftId > 0 ? employee.ShiftId : DBNull.Value);
                    command.Parameters.AddWithValue("@vacation_days", employee.VacationDays);
                    command.Parameters.AddWithValue("@used_days", employee.UsedDays);
                    command.Parameters.AddWithValue("@position_shift_count", employee.PositionShiftCount);
                    command.Parameters.AddWithValue("@travel_days", employee.TravelDays);
                    command.Parameters.AddWithValue("@travel_days_used", employee.TravelDaysUsed ? 1 : 0);

                    var result = command.ExecuteNonQuery() > 0;

                    if (result)
                    {
                        // Удаляем старые доп. отпуска и добавляем новые
                        var deleteCmd = connection.CreateCommand();
                        // Example: stored entries with ids 5 and 7, and an edited list holding id
                        // 5 plus a new entry with Id 0. Both stored rows are deleted, then id 5 is
                        // inserted again with its id kept and the new entry gets NULL for id so
                        // SQLite assigns the next one; row 7 is gone. When the UPDATE matched no
                        // employee, this whole block is skipped.
                        deleteCmd.CommandText = "DELETE FROM additional_vacations WHERE employee_id = @employee_id";
                        deleteCmd.Parameters.AddWithValue("@employee_id", employee.Id);
                        deleteCmd.ExecuteNonQuery();

                        if (employee.AdditionalVacations != null)
                        {
                            foreach (var av in employee.AdditionalVacations)
                            {
                                var avCmd = connection.CreateCommand();
                                avCmd.CommandText = @"
                            INSERT INTO additional_vacations (id, employee_id, name, days)
                            VALUES (@id, @employee_id, @name, @days)";
                                // Binding the existing id keeps it stable for anything that stores
                                // it, such as vacations.additional_vacation_id; NULL lets
                                // AUTOINCREMENT choose a new one.
                                avCmd.Parameters.AddWithValue("@id", av.Id > 0 ? av.Id : DBNull.Value);
                                avCmd.Parameters.AddWithValue("@employee_id", employee.Id);
                                avCmd.Parameters.AddWithValue("@name", av.Name);
                                avCmd.Parameters.AddWithValue("@days", av.Days);
                                avCmd.ExecuteNonQuery();
                            }
                        }
                    }
                    transaction.Commit();
                    return result;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    Console.WriteLine($"Ошибка при обновлении сотрудника: {ex.Message}");
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes one employee with foreign keys on, so ON DELETE CASCADE removes that employee's
        /// vacations, additional vacations and vacation_usage rows in the same statement. Returns
        /// false when no row has that id or on error, which is logged.
        /// </summary>
        public bool DeleteEmployee(int employeeId)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // Включаем поддержку внешних ключей
                var fkCommand = connection.CreateCommand();
                // Needed on this connection for the cascades to run; it is not inside a
                // transaction, so SQLite applies it.
                fkCommand.CommandText = "PRAGMA foreign_keys = ON";
                fkCommand.ExecuteNonQuery();

                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM employees WHERE id = @id";
                command.Parameters.AddWithValue("@id", employeeId);
                return command.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при удалении сотрудника: {ex.Message}");
                return false;
            }
        }

        // Методы для работы со сменами
        public List<Shift> GetShifts()
        {
            // Returns every shift with its position and department names, ordered by department,
            // position and shift number.
            var shifts = new List<Shift>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Both joins are inner joins, so a shift whose position has no department, or whose
            // position row is missing, is not in this list, although GetShiftsByPosition still
            // returns it.
            command.CommandText = @"
                SELECT s.id, s.name, s.position_id, s.shift_number, s.description,
                       p.name as position_name, d.name as department_name
                FROM shifts s
                JOIN positions p ON s.position_id = p.id
                JOIN departments d ON p.department_id = d.id
                ORDER BY d.name, p.name, s.shift_number";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                shifts.Add(new Shift
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    PositionId = reader.GetInt32(2),
                    ShiftNumber = reader.GetInt32(3),
                    Description = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    PositionName = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    DepartmentName = reader.IsDBNull(6) ? "" : reader.GetString(6)
                });
            }

            return shifts;
        }

        public List<Shift> GetShiftsByPosition(int positionId)
        {
            // Returns a position's shifts ordered by shift_number on a connection of its own;
            // GetPositions, GetPositionsByDepartment and GetPosition call it once per position. A
            // NULL description becomes an empty string. There is no catch, so callers see database
            // errors.
            var shifts = new List<Shift>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT id, name, position_id, shift_number, description
                FROM shifts 
                WHERE position_id = @positionId
                ORDER BY shift_number";
            command.Parameters.AddWithValue("@positionId", positionId);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var shift = new Shift
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    PositionId = reader.GetInt32(2),
                    ShiftNumber = reader.GetInt32(3),
                    Description = reader.IsDBNull(4) ? "" : reader.GetString(4)
                };
                shifts.Add(shift);
            }

            return shifts;
        }

        /// <summary>
        /// Loads one position with its shifts. Returns null when the id is unknown or on any error,
        /// including an exception from the nested GetShiftsByPosition call, which this catch also
        /// covers.
        /// </summary>
        public Position GetPosition(int positionId)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
                    SELECT id, name, vacation_days, department_id, shift_count
                    FROM positions 
                    WHERE id = @id";
                command.Parameters.AddWithValue("@id", positionId);

                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    var position = new Position
                    {
                        Id = reader.GetInt32(0),
                        Name = reader.GetString(1),
                        VacationDays = reader.GetInt32(2)
                    };

                    // A NULL department_id becomes 0, the same convention as GetPositions;
                    // DepartmentName is not filled by this method.
                    position.DepartmentId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);

                    // Загружаем количество смен
                    position.ShiftCount = reader.GetInt32(4);

                    // Загружаем смены для этой должности
                    var shifts = GetShiftsByPosition(positionId);
                    position.Shifts = new System.Collections.ObjectModel.ObservableCollection<Shift>(shifts);

                    return position;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        // Методы для работы с отпусками
        public List<Vacation> GetVacations()
        {
            // Returns all vacations with employee, department, position and shift names taken from
            // the current employee record through joins, rather than from the name columns stored
            // on the vacation row. Nullable columns fall back to defaults: type 0, null reason and
            // breakdown, no additional vacation id, and a travel flag that is true only for 1.
            // There is no catch, so errors reach the caller.
            var vacations = new List<Vacation>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // The join to employees is an inner join, so a vacation whose employee row is missing
            // is left out. ORDER BY start_date DESC works as a newest-first sort because the dates
            // are stored as yyyy-MM-dd text.
            command.CommandText = @"
SELECT 
    v.id, v.employee_id, v.start_date, v.end_date, v.status, v.duration,
    e.name as employee_name, 
    e.personnel_number as employee_personnel_number,
    d.name as department, 
    p.name as position,
    s.name as shift,
    v.type, v.reason, v.includes_travel_days, v.additional_vacation_id, v.breakdown
FROM vacations v
JOIN employees e ON v.employee_id = e.id
LEFT JOIN departments d ON e.department_id = d.id
LEFT JOIN positions p ON e.position_id = p.id
LEFT JOIN shifts s ON e.shift_id = s.id
ORDER BY v.start_date DESC";

            // The column indexes in the mapping below follow the SELECT list above, which
            // GetVacationById repeats, so both have to change together.
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                vacations.Add(new Vacation
                {
                    Id = reader.GetInt32(0),
                    EmployeeId = reader.GetInt32(1),
                    StartDate = DateTime.Parse(reader.GetString(2)),
                    EndDate = DateTime.Parse(reader.GetString(3)),
                    Status = reader.GetString(4),
                    Duration = reader.GetInt32(5),
                    EmployeeName = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    EmployeePersonnelNumber = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    Department = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    Position = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    Shift = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    Type = (VacationType)(reader.IsDBNull(11) ? 0 : reader.GetInt32(11)),
                    Reason = reader.IsDBNull(12) ? null : reader.GetString(12),
                    IncludesTravelDays = !reader.IsDBNull(13) && reader.GetInt32(13) == 1,
                    AdditionalVacationId = reader.IsDBNull(14) ? (int?)null : reader.GetInt32(14),
                    Breakdown = reader.IsDBNull(15) ? null : reader.GetString(15)
                });
            }

            return vacations;
        }

        /// <summary>
        /// Same query and mapping as GetVacations, restricted to one id. Returns null for an
        /// unknown id, for a vacation whose employee row is missing because of the inner join, or
        /// on any error.
        /// </summary>
        public Vacation GetVacationById(int vacationId)
        {
            // UpdateVacation and DeleteVacation call this on its own connection to learn the
            // stored start year and employee before they change the row.
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
    SELECT 
        v.id, v.employee_id, v.start_date, v.end_date, v.status, v.duration,
        e.name as employee_name,
        e.personnel_number as employee_personnel_number,
        d.name as department, 
        p.name as position,
        s.name as shift,
        v.type, v.reason, v.includes_travel_days, v.additional_vacation_id, v.breakdown
    FROM vacations v
    JOIN employees e ON v.employee_id = e.id
    LEFT JOIN departments d ON e.department_id = d.id
    LEFT JOIN positions p ON e.position_id = p.id
    LEFT JOIN shifts s ON e.shift_id = s.id
    WHERE v.id = @id";
                command.Parameters.AddWithValue("@id", vacationId);

                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return new Vacation
                    {
                        Id = reader.GetInt32(0),
                        EmployeeId = reader.GetInt32(1),
                        StartDate = DateTime.Parse(reader.GetString(2)),
                        EndDate = DateTime.Parse(reader.GetString(3)),
                        Status = reader.GetString(4),
                        Duration = reader.GetInt32(5),
                        EmployeeName = reader.IsDBNull(6) ? "" : reader.GetString(6),
                        EmployeePersonnelNumber = reader.IsDBNull(7) ? "" : reader.GetString(7),
                        Department = reader.IsDBNull(8) ? "" : reader.GetString(8),
                        Position = reader.IsDBNull(9) ? "" : reader.GetString(9),
                        Shift = reader.IsDBNull(10) ? "" : reader.GetString(10),
                        Type = (VacationType)(reader.IsDBNull(11) ? 0 : reader.GetInt32(11)),
                        Reason = reader.IsDBNull(12) ? null : reader.GetString(12),
                        IncludesTravelDays = !reader.IsDBNull(13) && reader.GetInt32(13) == 1,
                        AdditionalVacationId = reader.IsDBNull(14) ? (int?)null : reader.GetInt32(14),
                        Breakdown = reader.IsDBNull(15) ? null : reader.GetString(15)
                    };
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts a vacation for an existing employee and recomputes that employee's used days for
        /// the vacation's start year, all in one transaction. The generated id is written into
        /// vacation.Id. An unknown employee gives false without inserting; other errors roll back
        /// and give false.
        /// </summary>
        public bool AddVacation(Vacation vacation)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // Включаем foreign keys
                var fkCommand = connection.CreateCommand();
                fkCommand.CommandText = "PRAGMA foreign_keys = ON";
                fkCommand.ExecuteNonQuery();

                using var transaction = connection.BeginTransaction();

                try
                {
                    // Проверяем существование сотрудника
                    var checkCommand = connection.CreateCommand();
                    checkCommand.CommandText = "SELECT COUNT(*) FROM employees WHERE id = @employee_id";
                    checkCommand.Parameters.AddWithValue("@employee_id", vacation.EmployeeId);

                    // The explicit check turns a missing employee into a plain false instead of a
                    // foreign key exception.
                    var exists = Convert.ToInt32(checkCommand.ExecuteScalar()) > 0;
                    if (!exists)
                    {
                        // Rolled back explicitly before returning, although nothing has been
                        // written yet at this point.
                        transaction.Rollback();
                        return false;
                    }

                    // Добавляем отпуск
                    var command = connection.CreateCommand();
                    command.CommandText = @"
                        INSERT INTO vacations 
                        (employee_id, start_date, end_date, status, duration, type, reason, includes_travel_days, additional_vacation_id, breakdown)
                        VALUES 
                        (@employee_id, @start_date, @end_date, @status, @duration, @type, @reason, @includes_travel_days, @additional_vacation_id, @breakdown)";

                    command.Parameters.AddWithValue("@employee_id", vacation.EmployeeId);
                    command.Parameters.AddWithValue("@start_date", vacation.StartDate.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("@end_date", vacation.EndDate.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("@status", vacation.Status);
                    command.Parameters.AddWithValue("@duration", vacation.Duration);
                    // Stored as the enum's integer value; the read methods cast it back to
                    // VacationType.
                    command.Parameters.AddWithValue("@type", (int)vacation.Type);
                    // Optional values are bound as DBNull when null, so the columns hold SQL NULL,
                    // which the read methods map back to null.
                    command.Parameters.AddWithValue("@reason", vacation.Reason ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@includes_travel_days", vacation.IncludesTravelDays ? 1 : 0);
                    command.Parameters.AddWithValue("@additional_vacation_id", vacation.AdditionalVacationId ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@breakdown", vacation.Breakdown ?? (object)DBNull.Value);

                    var result = command.ExecuteNonQuery() > 0;

                    if (result)
                    {
                        // Получаем ID добавленного отпуска
                        command.CommandText = "SELECT last_insert_rowid()";
                        // The id is read before the usage recomputation, which runs its own INSERT
                        // on vacation_usage on this connection and would change last_insert_rowid.
                        vacation.Id = Convert.ToInt32(command.ExecuteScalar());

                        // Обновляем used_days сотрудника за год начала отпуска
                        UpdateVacationUsageForYear(connection, vacation, vacation.StartDate.Year);
                    }

                    transaction.Commit();
                    return result;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites the dates, duration, type, reason, travel flag, additional-vacation link and
        /// breakdown of an existing vacation; this UPDATE does not change employee_id or status. It
        /// then recomputes used days for the old start year, when different, and for the new one.
        /// Returns false for an unknown id or any error.
        /// </summary>
        public bool UpdateVacation(Vacation vacation)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // Получаем старую версию отпуска для вычисления разницы
                var oldVacation = GetVacationById(vacation.Id);
                // The old row is fetched through GetVacationById on its own connection before the
                // transaction starts. If it cannot be found, the old year falls back to the new
                // year and only one recomputation runs. Example: moving a vacation's start into
                // the following year recomputes the earlier year first, then the later one.
                var oldYear = oldVacation?.StartDate.Year ?? vacation.StartDate.Year;

                using var transaction = connection.BeginTransaction();

                try
                {
                    var command = connection.CreateCommand();
                    command.CommandText = @"
                        UPDATE vacations 
                        SET start_date = @start_date, end_date = @end_date, duration = @duration,
                            type = @type, reason = @reason, includes_travel_days = @includes_travel_days,
                            additional_vacation_id = @additional_vacation_id, breakdown = @breakdown
                        WHERE id = @id";

                    command.Parameters.AddWithValue("@id", vacation.Id);
                    command.Parameters.AddWithValue("@start_date", vacation.StartDate.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("@end_date", vacation.EndDate.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("@duration", vacation.Duration);
                    command.Parameters.AddWithValue("@type", (int)vacation.Type);
                    command.Parameters.AddWithValue("@reason", vacation.Reason ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@includes_travel_days", vacation.IncludesTravelDays ? 1 : 0);
                    command.Parameters.AddWithValue("@additional_vacation_id", vacation.AdditionalVacationId ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@breakdown", vacation.Breakdown ?? (object)DBNull.Value);

                    // result is false for an unknown id; then no recomputation runs and the empty
                    // transaction is committed.
                    var result = command.ExecuteNonQuery() > 0;

                    if (result)
                    {
                        // Обновляем used_days сотрудника
                        int newYear = vacation.StartDate.Year;

                        // Если изменился год, сначала обновляем старый год
                        if (oldYear != newYear)
                        {
                            // Создаем временный объект для старого года
                            var oldYearVacation = new Vacation
                            {
                                EmployeeId = vacation.EmployeeId,
                                StartDate = new DateTime(oldYear, 1, 1)
                            };

                            // The stub carries only the employee id, the one field the
                            // recomputation reads; the year argument decides which vacations are
                            // summed.
                            UpdateVacationUsageForYear(connection, oldYearVacation, oldYear);
                        }

                        // Пересчитываем использование отпусков за конкретный год (последним: его дни остаются у сотрудника)
                        UpdateVacationUsageForYear(connection, vacation, newYear);
                    }

                    transaction.Commit();
                    return result;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks the vacation up before deleting it, because the employee id and start year needed
        /// for the recomputation disappear with the row. The deletion and the recomputation share
        /// one transaction.
        /// </summary>
        public bool DeleteVacation(int vacationId)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // Получаем информацию об отпуске перед удалением
                var vacation = GetVacationById(vacationId);
                // An unknown id, or a vacation whose employee row is missing, returns false before
                // any transaction is opened.
                if (vacation == null) return false;

                using var transaction = connection.BeginTransaction();

                try
                {
                    // Удаляем отпуск
                    var command = connection.CreateCommand();
                    command.CommandText = "DELETE FROM vacations WHERE id = @id";
                    command.Parameters.AddWithValue("@id", vacationId);

                    // Only a successful delete triggers the recomputation, and the remaining
                    // approved vacations of that start year become the new total.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        // Обновляем used_days сотрудника
                        int year = vacation.StartDate.Year;

                        // После удаления пересчитываем отпуска за год
                        RemoveVacationUsageForYear(connection, vacation, year);

                        transaction.Commit();

                        return true;
                    }

                    // Reached when the row disappeared between the lookup and the DELETE; nothing
                    // was changed, so rolling back and returning false is enough.
                    transaction.Rollback();
                    return false;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch
            {
                return false;
            }
        }

        // Вспомогательный метод для пересчета отпусков за год
        private void UpdateVacationUsageForYear(SqliteConnection connection, Vacation vacation, int year)
        {
            // Recomputes one employee's used days for one year from the vacations table on the
            // caller's connection, so its statements belong to the caller's transaction. Called
            // after every vacation insert, update and delete, and by the test-data seed. Only
            // vacation.EmployeeId is read from the passed object.
            try
            {
                // Сначала пересчитываем все отпуска за год для этого сотрудника
                var calcCommand = connection.CreateCommand();
                // Picks the employee's approved vacations whose start_date falls in the given
                // year; other statuses are not counted. A vacation that runs into the next year
                // counts wholly toward its start year.
                calcCommand.CommandText = @"
                    SELECT duration, includes_travel_days, breakdown 
                    FROM vacations 
                    WHERE employee_id = @employee_id 
                    AND strftime('%Y', start_date) = @year
                    AND status = 'approved'";
                calcCommand.Parameters.AddWithValue("@employee_id", vacation.EmployeeId);
                // strftime returns the year as text, so the year is passed as a string for the
                // comparison to match.
                calcCommand.Parameters.AddWithValue("@year", year.ToString());

                int calculatedUsedDays = 0;
                using (var calcReader = calcCommand.ExecuteReader())
                {
                    while (calcReader.Read())
                    {
                        // A non-empty breakdown takes precedence over duration. Its entries are
                        // separated by commas and split on colons: an entry starting with M that
                        // has exactly two tokens adds its second token, one starting with A that
                        // has at least three tokens adds its third, and anything else, including
                        // an unparsable number, adds nothing. Example: M:10,A:2:3 adds 13.
                        var breakdownStr = calcReader.IsDBNull(2) ? null : calcReader.GetString(2);

                        if (!string.IsNullOrEmpty(breakdownStr))
                        {
                            var parts = breakdownStr.Split(',');
                            foreach (var part in parts)
                            {
                                var tokens = part.Split(':');
                                // Split always returns at least one element, so tokens[0] is safe
                                // to read even for an empty entry between two commas.
                                if (tokens[0] == "M" && tokens.Length == 2 && int.TryParse(tokens[1], out int days))
                                {
                                    calculatedUsedDays += days;
                                }
                                else if (tokens[0] == "A" && tokens.Length >= 3 && int.TryParse(tokens[2], out int addDays))
                                {
                                    calculatedUsedDays += addDays;
                                }
                            }
                        }
                        else
                        {
                            // duration is read only in this branch; example: two approved
                            // vacations without a breakdown, of 14 days each, give 28.
                            calculatedUsedDays += calcReader.GetInt32(0);
                        }
                    }

                    // Обновляем used_days в таблице employees
                    var updateEmployeeCommand = connection.CreateCommand();
                    // employees.used_days holds a single number, so it reflects the year
                    // recomputed most recently for this employee, while vacation_usage keeps one
                    // row per year.
                    updateEmployeeCommand.CommandText = "UPDATE employees SET used_days = @used_days WHERE id = @id";
                    updateEmployeeCommand.Parameters.AddWithValue("@used_days", calculatedUsedDays);
                    updateEmployeeCommand.Parameters.AddWithValue("@id", vacation.EmployeeId);
                    updateEmployeeCommand.ExecuteNonQuery();

                    // Также обновляем vacation_usage
                    var usageCommand = connection.CreateCommand();
                    // The upsert relies on UNIQUE(employee_id, year): the first recomputation
                    // inserts the row and later ones overwrite used_days. A year with no approved
                    // vacations left stores 0 instead of deleting the row.
                    usageCommand.CommandText = @"
                    INSERT INTO vacation_usage (employee_id, year, used_days)
                    VALUES (@employeeId, @year, @usedDays)
                    ON CONFLICT(employee_id, year) 
                    DO UPDATE SET used_days = @usedDays";

                    usageCommand.Parameters.AddWithValue("@employeeId", vacation.EmployeeId);
                    usageCommand.Parameters.AddWithValue("@year", year);
                    usageCommand.Parameters.AddWithValue("@usedDays", calculatedUsedDays);
                    usageCommand.ExecuteNonQuery();
                }
            }
            catch
            {
                // Ошибку передаём вызывающему: он откатывает транзакцию и не сообщает об успехе
                throw;
            }
        }

        // Вспомогательный метод для пересчета после удаления
        private void RemoveVacationUsageForYear(SqliteConnection connection, Vacation vacation, int year)
        {
            // Просто вызываем тот же метод, так как он пересчитывает все дни за год
            UpdateVacationUsageForYear(connection, vacation, year);
        }

        /// <summary>
        /// Sets only the travel flag, stored as 1 or 0. Returns false for an unknown id or on
        /// error.
        /// </summary>
        public bool UpdateEmployeeTravelDaysUsed(int employeeId, bool used)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = "UPDATE employees SET travel_days_used = @used WHERE id = @id";
                command.Parameters.AddWithValue("@used", used ? 1 : 0);
                command.Parameters.AddWithValue("@id", employeeId);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the stored travel flag; only a stored 1 counts as used.
        /// </summary>
        public bool IsTravelDaysUsed(int employeeId)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = "SELECT travel_days_used FROM employees WHERE id = @id";
                command.Parameters.AddWithValue("@id", employeeId);

                var result = command.ExecuteScalar();
                // For an unknown id ExecuteScalar returns null, which passes the DBNull test and
                // converts to 0, so the result is false, the same as for a stored NULL or 0.
                return result != DBNull.Value && Convert.ToInt32(result) == 1;
            }
            catch
            {
                return false;
            }
        }

        // Методы для работы с отпусками сотрудников по годам
        public int GetEmployeeUsedVacationDays(int employeeId, int year)
        {
            // Reads the per-year total kept in vacation_usage, the table
            // UpdateVacationUsageForYear writes, rather than employees.used_days.
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
            SELECT COALESCE(used_days, 0) 
            FROM vacation_usage 
            WHERE employee_id = @employeeId AND year = @year";

                command.Parameters.AddWithValue("@employeeId", employeeId);
                command.Parameters.AddWithValue("@year", year);

                var result = command.ExecuteScalar();
                // With no row for that year ExecuteScalar returns null, giving 0; COALESCE covers
                // a row whose used_days is NULL. Errors also yield 0.
                return result != null ? Convert.ToInt32(result) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Stores a total supplied by the caller for one year, updating the vacation_usage row when
        /// present and inserting it otherwise, then copies the same total into employees.used_days.
        /// The statements run without a transaction, so each commits on its own. A later add,
        /// update or delete of one of that employee's vacations recomputes both values from the
        /// vacations table, replacing what was written here.
        /// </summary>
        public bool UpdateEmployeeUsedVacationDays(int employeeId, int year, int usedDays)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // Checks for the (employee_id, year) row first so that the UNIQUE constraint is
                // never hit: existing rows are updated, missing ones inserted.
                var checkCommand = connection.CreateCommand();
                checkCommand.CommandText = "SELECT COUNT(*) FROM vacation_usage WHERE employee_id = @employeeId AND year = @year";
                checkCommand.Parameters.AddWithValue("@employeeId", employeeId);
                checkCommand.Parameters.AddWithValue("@year", year);

                var exists = Convert.ToInt32(checkCommand.ExecuteScalar()) > 0;

                if (exists)
                {
                    var updateCommand = connection.CreateCommand();
                    updateCommand.CommandText = @"
                UPDATE vacation_usage 
                SET used_days = @usedDays 
                WHERE employee_id = @employeeId AND year = @year";

                    updateCommand.Parameters.AddWithValue("@employeeId", employeeId);
                    updateCommand.Parameters.AddWithValue("@year", year);
                    updateCommand.Parameters.AddWithValue("@usedDays", usedDays);
                    updateCommand.ExecuteNonQuery();
                }
                else
                {
                    var insertCommand = connection.CreateCommand();
                    insertCommand.CommandText = @"
                INSERT INTO vacation_usage (employee_id, year, used_days)
                VALUES (@employeeId, @year, @usedDays)";

                    insertCommand.Parameters.AddWithValue("@employeeId", employeeId);
                    insertCommand.Parameters.AddWithValue("@year", year);
                    insertCommand.Parameters.AddWithValue("@usedDays", usedDays);
                    insertCommand.ExecuteNonQuery();
                }

                // Runs on both branches, so employees.used_days always ends up equal to the value
                // just stored for this year.
                var empUpdCommand = connection.CreateCommand();
                empUpdCommand.CommandText = "UPDATE employees SET used_days = @usedDays WHERE id = @id";
                empUpdCommand.Parameters.AddWithValue("@usedDays", usedDays);
                empUpdCommand.Parameters.AddWithValue("@id", employeeId);
                empUpdCommand.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"UpdateEmployeeUsedVacationDays error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Adds the employee's base vacation days to the sum of their additional vacations and
        /// subtracts the used days recorded for the year in vacation_usage. Example: 28 base days,
        /// additional vacations of 3 and 4, and 10 used give 25; the result goes negative when more
        /// days are used than granted.
        /// </summary>
        public int GetEmployeeAvailableVacationDays(int employeeId, int year)
        {
            try
            {
                // Получаем основные дни отпуска сотрудника
                var employee = GetEmployee(employeeId);
                // GetEmployee returns null both for an unknown id and after an error, and either
                // case gives 0 here.
                if (employee == null) return 0;

                // Получаем использованные дни
                var usedDays = GetEmployeeUsedVacationDays(employeeId, year);

                // Доступные дни = основные дни + доп. отпуска - использованные дни
                return employee.VacationDays + employee.AdditionalVacations.Sum(x => x.Days) - usedDays;
            }
            catch
            {
                return 0;
            }
        }

        // Методы для работы с праздниками
        public List<Holiday> GetHolidays()
        {
            // Returns all holidays in date order; the text sort is chronological because dates are
            // stored as yyyy-MM-dd. A NULL comment becomes an empty string. There is no catch, so
            // errors reach the caller.
            var holidays = new List<Holiday>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // DateTime.Parse below reads the stored yyyy-MM-dd text written by AddHoliday,
            // UpdateHoliday and the seed.
            command.CommandText = "SELECT id, date, comment FROM holidays ORDER BY date";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                holidays.Add(new Holiday
                {
                    Id = reader.GetInt32(0),
                    Date = DateTime.Parse(reader.GetString(1)),
                    Comment = reader.IsDBNull(2) ? "" : reader.GetString(2)
                });
            }

            return holidays;
        }

        /// <summary>
        /// The date column is UNIQUE, so a second holiday on the same day raises a constraint error
        /// that the catch turns into false.
        /// </summary>
        public bool AddHoliday(Holiday holiday)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT INTO holidays (date, comment) 
                    VALUES (@date, @comment)";

                // Only the date part is stored, so any time of day on holiday.Date is dropped and
                // two values on the same day clash.
                command.Parameters.AddWithValue("@date", holiday.Date.ToString("yyyy-MM-dd"));
                command.Parameters.AddWithValue("@comment", holiday.Comment ?? "");

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves or renames a holiday by id. Moving it onto a date that another holiday already
        /// holds breaks the UNIQUE constraint and returns false; an unknown id also returns false.
        /// </summary>
        public bool UpdateHoliday(Holiday holiday)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
                    UPDATE holidays 
                    SET date = @date, comment = @comment 
                    WHERE id = @id";

                command.Parameters.AddWithValue("@date", holiday.Date.ToString("yyyy-MM-dd"));
                command.Parameters.AddWithValue("@comment", holiday.Comment);
                command.Parameters.AddWithValue("@id", holiday.Id);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when no holiday has this id or on error.
        /// </summary>
        public bool DeleteHoliday(int holidayId)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM holidays WHERE id = @id";
                command.Parameters.AddWithValue("@id", holidayId);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns every month row with its percentage. There is no catch, so errors reach the
        /// caller.
        /// </summary>
        public List<VacationPercentage> GetVacationPercentages()
        {
            var percentages = new List<VacationPercentage>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // ORDER BY month sorts the month names as text with BINARY collation, not in calendar
            // order, so any calendar ordering has to be done by the caller.
            command.CommandText = "SELECT month, percentage FROM vacation_percentages ORDER BY month";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                percentages.Add(new VacationPercentage
                {
                    Month = reader.GetString(0),
                    Percentage = reader.GetInt32(1)
                });
            }

            return percentages;
        }

        /// <summary>
        /// Changes the percentage of an existing month only, matched by exact month text. There is
        /// no insert, so an unknown month name affects no row and returns false.
        /// </summary>
        public bool UpdateVacationPercentage(VacationPercentage percentage)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
                    UPDATE vacation_percentages 
                    SET percentage = @percentage 
                    WHERE month = @month";

                command.Parameters.AddWithValue("@month", percentage.Month);
                command.Parameters.AddWithValue("@percentage", percentage.Percentage);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one employee's additional vacations, including EmployeeId, which the lists built
        /// in GetEmployees and GetEmployee do not fill. With no ORDER BY, the row order is whatever
        /// SQLite returns.
        /// </summary>
        public List<AdditionalVacation> GetAdditionalVacations(int employeeId)
        {
            var vacations = new List<AdditionalVacation>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = "SELECT id, employee_id, name, days FROM additional_vacations WHERE employee_id = @employeeId";
            command.Parameters.AddWithValue("@employeeId", employeeId);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                vacations.Add(new AdditionalVacation
                {
                    Id = reader.GetInt32(0),
                    EmployeeId = reader.GetInt32(1),
                    Name = reader.GetString(2),
                    Days = reader.GetInt32(3)
                });
            }

            return vacations;
        }

        /// <summary>
        /// Same query and mapping as GetEmployees filtered by one id, followed by that employee's
        /// additional vacations. Returns null for an unknown id or on error, which is logged.
        /// </summary>
        public Employee GetEmployee(int employeeId)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = @"
            SELECT e.id, e.personnel_number, e.name, 
                   e.department_id, e.position_id, e.shift_id,
                   d.name as department, p.name as position,
                   s.name as shift_name, e.vacation_days,
                   e.position_shift_count, e.used_days,
                   e.travel_days, e.travel_days_used
            FROM employees e
            LEFT JOIN departments d ON e.department_id = d.id
            LEFT JOIN positions p ON e.position_id = p.id
            LEFT JOIN shifts s ON e.shift_id = s.id
            WHERE e.id = @id";
                command.Parameters.AddWithValue("@id", employeeId);

                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    var employee = new Employee
                    {
                        Id = reader.GetInt32(0),
                        PersonnelNumber = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        Name = reader.GetString(2),
                        DepartmentId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                        PositionId = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                        ShiftId = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        Department = reader.IsDBNull(6) ? "" : reader.GetString(6),
                        Position = reader.IsDBNull(7) ? "" : reader.GetString(7),
                        Shift = reader.IsDBNull(8) ? "" : reader.GetString(8),
                        VacationDays = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                        PositionShiftCount = reader.IsDBNull(10) ? 1 : reader.GetInt32(10),
                        UsedDays = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                        TravelDays = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                        TravelDaysUsed = !reader.IsDBNull(13) && reader.GetInt32(13) == 1,
                        AdditionalVacations = new System.Collections.ObjectModel.ObservableCollection<AdditionalVacation>()
                    };

                    // AdditionalVacations is created in the initializer above, so every employee
                    // returned here has a non-null list, which GetEmployeeAvailableVacationDays
                    // relies on when it sums the days.
                    var avCommand = connection.CreateCommand();
                    avCommand.CommandText = "SELECT id, name, days FROM additional_vacations WHERE employee_id = @empId";
                    avCommand.Parameters.AddWithValue("@empId", employee.Id);
                    using var avReader = avCommand.ExecuteReader();
                    while (avReader.Read())
                    {
                        employee.AdditionalVacations.Add(new AdditionalVacation
                        {
                            Id = avReader.GetInt32(0),
                            Name = avReader.GetString(1),
                            Days = avReader.GetInt32(2)
                        });
                    }

                    return employee;
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetEmployee error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Adds one entry for vacation.EmployeeId; the generated id is not copied back into
        /// vacation.Id. UpdateEmployee later replaces the employee's whole list with whatever the
        /// caller's Employee holds, so an entry missing from that list is removed then.
        /// </summary>
        public bool AddAdditionalVacation(AdditionalVacation vacation)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT INTO additional_vacations (employee_id, name, days)
                    VALUES (@employee_id, @name, @days)";

                command.Parameters.AddWithValue("@employee_id", vacation.EmployeeId);
                command.Parameters.AddWithValue("@name", vacation.Name);
                command.Parameters.AddWithValue("@days", vacation.Days);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Changes name and days by id; the owning employee is not changed here. Returns false for
        /// an unknown id or on error.
        /// </summary>
        public bool UpdateAdditionalVacation(AdditionalVacation vacation)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
                    UPDATE additional_vacations 
                    SET name = @name, days = @days 
                    WHERE id = @id";

                command.Parameters.AddWithValue("@id", vacation.Id);
                command.Parameters.AddWithValue("@name", vacation.Name);
                command.Parameters.AddWithValue("@days", vacation.Days);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when no entry has this id. Vacations that store this id in
        /// additional_vacation_id keep it, since that column has no foreign key.
        /// </summary>
        public bool DeleteAdditionalVacation(int id)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM additional_vacations WHERE id = @id";
                command.Parameters.AddWithValue("@id", id);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        // ========== ШАБЛОНЫ ДОПОЛНИТЕЛЬНЫХ ОТПУСКОВ ==========

        // Получить все шаблоны
        public List<AdditionalVacationTemplate> GetAdditionalVacationTemplates()
        {
            // Lists templates in name order. Templates have no link to additional_vacations rows,
            // so they only serve as ready-made name and day pairs.
            var templates = new List<AdditionalVacationTemplate>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
        SELECT id, name, days 
        FROM additional_vacation_templates 
        ORDER BY name";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                templates.Add(new AdditionalVacationTemplate
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    Days = reader.GetInt32(2)
                });
            }

            return templates;
        }

        // Добавить шаблон
        public bool AddAdditionalVacationTemplate(AdditionalVacationTemplate template)
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                // Проверяем, не существует ли уже такой шаблон
                var checkCommand = connection.CreateCommand();
                // The name check turns a duplicate into false before inserting; otherwise the
                // UNIQUE constraint on name would reject it through the catch, with the same
                // outcome. On success the generated id is written into template.Id.
                checkCommand.CommandText = "SELECT COUNT(*) FROM additional_vacation_templates WHERE name = @name";
                checkCommand.Parameters.AddWithValue("@name", template.Name);

                var exists = Convert.ToInt32(checkCommand.ExecuteScalar()) > 0;
                if (exists)
                {
                    return false; // Шаблон с таким именем уже существует
                }

                var command = connection.CreateCommand();
                command.CommandText = @"
            INSERT INTO additional_vacation_templates (name, days)
            VALUES (@name, @days)";

                command.Parameters.AddWithValue("@name", template.Name);
                command.Parameters.AddWithValue("@days", template.Days);

                var result = command.ExecuteNonQuery() > 0;

                if (result)
                {
                    // Получаем ID добавленного шаблона
                    command.CommandText = "SELECT last_insert_rowid()";
                    template.Id = Convert.ToInt32(command.ExecuteScalar());
                }

                return result;
            }
            catch
            {
                return false;
            }
        }

        // Удалить шаблон
        public bool DeleteAdditionalVacationTemplate(int id)
        {
            // Deleting a template leaves additional_vacations rows alone, since no foreign key
            // links the two tables.
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM additional_vacation_templates WHERE id = @id";
                command.Parameters.AddWithValue("@id", id);

                return command.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the same Data Source string the service uses, so other code can open its own
        /// connections to this database file.
        /// </summary>
        public string GetConnectionString()
        {
            return _connectionString;
        }

        /// <summary>
        /// Nothing to release: the instance holds only a string and flags, and every connection,
        /// reader and transaction is disposed inside the method that opened it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
