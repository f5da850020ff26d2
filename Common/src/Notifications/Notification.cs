/*
 * A display notification with a title, a message, a severity and an ID, where each property raises
 * its change event only when the new value differs from the stored one. The static factory sets
 * the title, the message and the severity in one call; the severity defaults to the plain
 * notification level.
 */
using System.ComponentModel.Composition;
using System.Waf.Applications;
using System.Waf.Foundation;

namespace Common.Notifications
{
    public class Notification : Model
    {
        #region Static
        public static Notification CreateNotification(string title, string message, NotificationSeverity severity = NotificationSeverity.Notification)
        {
            return new Notification()
            {
                Title = title,
                Message = message,
                Severity = severity
            };
        }
        #endregion

        #region Fields
        private string _title;
        private string _message;
        private int _id;
        private NotificationSeverity _severity;
        #endregion

        #region Properties
        public string Title { get { return _title; } set { if (_title != value) { _title = value; RaisePropertyChanged("Title"); } } }
        public string Message { get { return _message; } set { if (_message != value) { _message = value; RaisePropertyChanged("Message"); } } }
        /// <summary>
        /// Stays 0 until NotificationsViewModel.AddNotification stamps it with the next running
        /// number.
        /// </summary>
        public int ID { get { return _id; } set { if (_id != value) { _id = value; RaisePropertyChanged("ID"); } } }
        public NotificationSeverity Severity { get { return _severity; } set { if (_severity != value) { _severity = value; RaisePropertyChanged("Severity"); } } }
        #endregion
    }
}
