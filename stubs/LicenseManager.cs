// ЗАГЛУШКА (stand-in). Лицензирование производителя не входит в этот репозиторий.
// Этот класс всегда отвечает демо-лицензией: IsLicenseValid() всегда false.
// Никакой ключ, настройка, файл или дата не делают лицензию действительной.
namespace VacationPlannerWPF.Services
{
    public class LicenseInfo
    {
        public string LicenseType { get; init; }
    }

    public class LicenseManager
    {
        private static readonly LicenseInfo DemoLicense = new LicenseInfo { LicenseType = "Демо" };

        public bool IsLicenseValid() => false;

        public void RefreshLicense()
        {
            // Проверять нечего: заглушка всегда отвечает демо-лицензией
        }

        public LicenseInfo GetLicenseInfo() => DemoLicense;
    }
}
