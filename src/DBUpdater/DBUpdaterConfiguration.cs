using Velletec.Library.DataAccess;
using Velletec.Library.DataAccess.DBUpdater;

namespace Velletec.Library.DataAccess.DBUpdater
{
    /// <summary>
    /// Configuration data for DBUpdater
    /// </summary>
    public class DBUpdaterConfiguration
    {
        #region Members
        DataAccessConfiguration _dataAccessConfiguration;
        string _applicationName;
        IDBUpdaterProvider _dbUpdaterProvider;

        /// <summary>
        /// Gets or sets the Data Access configuration indicating necessary connection information.
        /// Connection string (in Data Access configuration) if parameter is set, then 
        /// DB updater will build connection string automatically and put at the first
        /// place in connection string collection.
        /// </summary>
        public DataAccessConfiguration DataAccessConfiguration
        {
            // Holds the connection information the updater works with. Per the summary, a
            // connection string it builds is placed first in the collection.
            get { return _dataAccessConfiguration; }
            set { _dataAccessConfiguration = value; }
        }

        /// <summary>
        /// Gets or sets the name of the application. Name of application from script
        /// will override this value.
        /// </summary>
        /// <value>The name of the application.</value>
        public string ApplicationName
        {
            // Only a default. A name supplied by a script takes precedence.
            get { return _applicationName; }
            set { _applicationName = value; }
        }

        /// <summary>
        /// Gets or sets the DB updater provider.
        /// </summary>
        /// <value>The DB updater provider.</value>
        public IDBUpdaterProvider DbUpdaterProvider
        {
            // Source of the scripts to run, for example ZipFilesProvider. It returns null for a
            // missing start or end script.
            get { return _dbUpdaterProvider; }
            set { _dbUpdaterProvider = value; }
        }
        #endregion
    }
}
