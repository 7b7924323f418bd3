// Замена пакета Hardcodet.NotifyIcon.Wpf, которого нет в доступных реестрах NuGet.
// Передаёт работу пакету H.NotifyIcon.Wpf; здесь только то, что вызывает TrayService.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification {
    /// <summary>Значок уведомления в подсказке трея.</summary>
    public enum BalloonIcon {
        Info = NotificationIcon.Info
    }

    /// <summary>Значок в системном трее на основе H.NotifyIcon.</summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon {
        public TaskbarIcon() {
            // Значок, созданный в коде, H.NotifyIcon показывает только после ForceCreate;
            // режим эффективности не включается, чтобы не замедлять программу. Своё имя на каждую
            // папку данных и канал: иначе значок второй копии программы удаляет значок первой.
            CustomName = PWOpener.Services.AppPaths.DataFolder + "|" + PWOpener.Services.AppChannel.ChannelName;
            ForceCreate(false);
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol) {
            ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }
}
