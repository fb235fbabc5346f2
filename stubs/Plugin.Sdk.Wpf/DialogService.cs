// Stand-in for the plug-in maker's WPF dialogs: WPF does not run here, so the dialogs ask on the console.
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        bool ShowYesNo(string title, string message, string yes, string no);
        void ShowNotification(string title, string message, string button);
    }
}

namespace Plugin.Sdk.Wpf.Services
{
    public class DialogService : IDialogService
    {
        // true, когда выбран первый ответ
        public bool ShowYesNo(string title, string message, string yes, string no)
        {
            Console.WriteLine($"{title}\n{message}\n1 - {yes}, 2 - {no}");
            return Console.ReadLine()?.Trim() == "1";
        }

        public void ShowNotification(string title, string message, string button)
        {
            Console.WriteLine($"{title}\n{message}\n[{button}]");
        }
    }
}
