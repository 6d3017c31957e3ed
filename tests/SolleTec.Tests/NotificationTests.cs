using SolleTec.Models;
using SolleTec.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SolleTec.Tests
{
    public class NotificationTests
    {
        /// <summary>The list file under LocalApplicationData, which MonoTestFolders points at a temporary folder.</summary>
        private static readonly string ListFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldanoAV", "Notifications", "notifications.json");

        [Fact]
        public void ANotificationIsStoredMarkedReadAndCleared()
        {
            var service = NotificationService.Instance;
            service.ClearAll();

            service.AddNotification("Title", "Message", NotificationType.ThreatDetected, showToast: false, threatName: "EICAR");

            var added = service.GetAllNotifications().Single();
            Assert.Equal(1, service.GetUnreadCount());
            Assert.True(SpinWait.SpinUntil(() => File.Exists(ListFile) && File.ReadAllText(ListFile).Contains(added.Id), 5000));

            service.MarkAsRead(added.Id);
            Assert.Equal(0, service.GetUnreadCount());
            Assert.Contains("\"IsRead\": true", File.ReadAllText(ListFile));

            service.ClearAll();
            Assert.Empty(service.GetAllNotifications());
            Assert.Equal("[]", File.ReadAllText(ListFile).Trim());
        }
    }
}
