/*
 * A named observable list of notifications that adds no members of its own.
 */
using System.Collections.ObjectModel;

namespace Common.Notifications
{
    public class Notifications : ObservableCollection<Notification>
    {
    }
}
