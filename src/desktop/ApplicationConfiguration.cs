using System.Windows.Forms;

namespace HesabdarPC
{
    // همان کلاسی که SDK فقط برای .NET 6 به بعد می‌سازد
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            // Must run before the first window is created; WinForms throws otherwise.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
