using System;
using System.Windows.Forms;

namespace Updater
{
    static class Program
    {
        // نقطه شروع برنامه: اجرای فرم بروزرسانی
        [STAThread]
        static void Main()
        {
            Application.Run(new TeachersUpdater());
        }
    }
}
