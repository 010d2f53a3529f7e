/*
 * Offers debug, info, warning and error logging methods, but every body is empty. Each call,
 * formatted or not, returns without recording or formatting anything.
 */
namespace Cosmos.Questionare
{
    public class SimpleLog
    {
        #region Logging
        public void Debug(string inMessage)
        {

        }

        public void DebugFormat(string inMessage, params object[] values)
        {

        }

        public void Info(string inMessage)
        {

        }

        public void Warn(string inMessage)
        {

        }

        public void Error(string inMessage)
        {

        }

        public void ErrorFormat(string inMessage, params object[] values)
        {

        }
        #endregion

    }
}
