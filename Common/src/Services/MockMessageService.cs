/*
 * A message service that shows nothing: the three notice methods do nothing, and both question
 * methods return true as if the user had answered yes.
 */
using System.Waf.Applications.Services;

namespace Common.Services
{
    public class MockMessageService : IMessageService
    {
        #region IMessageService Members

        public void ShowError(object owner, string message)
        {
        }

        public void ShowMessage(object owner, string message)
        {
        }

        public bool? ShowQuestion(object owner, string message)
        {
            return true;
        }

        public void ShowWarning(object owner, string message)
        {
        }

        public bool ShowYesNoQuestion(object owner, string message)
        {
            return true;
        }

        #endregion
    }
}
