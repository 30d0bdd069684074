/*
 * Carries two day counts, working days and holiday days, as a plain settable data class with no
 * logic.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using VacationPlannerWPF.Models;

namespace VacationPlannerWPF.ViewModels
{
    public class HolidayInfo
    {
        /// <summary>
        /// Both counts are independent; nothing here limits their range or ties one to the other.
        /// </summary>
        public int WorkingDays { get; set; }
        public int HolidayDays { get; set; }
    }
}
