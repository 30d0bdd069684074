using System.Windows;

namespace VacationPlannerWPF
{
    public partial class App : Application
    {
    }
}
