/*
 * Queues notifications so that at most four are shown at once. AddNotification gives each one a
 * running ID and appends it to the shown list, which is exposed as a default collection view; once
 * four are shown, it parks the item in a buffer instead. RemoveNotification deletes the item from
 * whichever list holds it. When a shown item leaves, the oldest buffered one moves up, so items
 * appear in arrival order. Both commands cast their parameter and ignore anything that is not a
 * Notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Waf.Applications;
using System.Waf.Foundation;
using System.Windows.Data;
using System.Windows.Input;

namespace Common.Notifications
{
    [Export("NotificationsViewModel")]
    public class NotificationsViewModel : Model
    {
        #region Fields
        private const int MAX_NOTIFICATIONS = 4;
        private ObservableCollection<Notification> _notifications;
        private ObservableCollection<Notification> buffer;
        private int count;
        #endregion

        #region Properties
        public ICollectionView Notifications { get; private set; }
        public ICommand AddNotificationCommand { get; private set; }
        public ICommand RemoveNotificationCommand { get; private set; }
        #endregion

        public NotificationsViewModel()
        {
            count = 0;
            _notifications = new ObservableCollection<Notification>();
            Notifications = CollectionViewSource.GetDefaultView(_notifications);
            buffer = new ObservableCollection<Notification>();

            AddNotificationCommand = new DelegateCommand((p) => AddNotification(p as Notification));
            RemoveNotificationCommand = new DelegateCommand((p) => RemoveNotification(p as Notification));
        }

        public void AddNotification(Notification notification)
        {
            if (notification == null)
                return;

            // IDs start at 0 and go up by one for every accepted notification, buffered ones
            // included. For example, with four shown and none removed, the fifth notification gets
            // ID 4 and goes to the buffer, because 4 + 1 > 4.
            notification.ID = count++;
            
            if ((_notifications.Count + 1) > MAX_NOTIFICATIONS)
            {
                buffer.Add(notification);
                return;
            }
            _notifications.Add(notification);
        }

        public void RemoveNotification(Notification notification)
        {
            if (notification == null)
                return;

            // A buffered item is only dropped from the buffer. Removing a shown item promotes the
            // oldest buffered one.
            if (!_notifications.Remove(notification))
            {
                buffer.Remove(notification);
                return;
            }

            if (buffer.Count > 0)
            {
                _notifications.Add(buffer[0]);
                buffer.RemoveAt(0);
            }
        }
    }
}
