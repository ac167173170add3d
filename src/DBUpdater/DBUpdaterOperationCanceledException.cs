namespace Velletec.Library.DataAccess.DBUpdater
{
    /// <summary>
    /// Signals that the script operation was canceled by the user.
    /// </summary>
    public class DBUpdaterOperationCanceledException : DBUpdaterException
    {
        /// <summary>
        /// Constructs a new instance with specified message indicating occured error.
        /// </summary>
        /// <param name="message">Message indicating occured error.</param>
        public DBUpdaterOperationCanceledException(string message) :
            base(message)
        {
        }
    }

}
