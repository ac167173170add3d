using System;
using System.Text;
using System.IO;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;

namespace Velletec.Library.DataAccess.DBUpdater.Providers
{
    /// <summary>
    /// Provide zip files containing scripts.
    /// </summary>
    public class ZipFilesProvider : IDBUpdaterProvider
    {
        #region Fields
        string _startScriptName = "start";
        string _endScriptName = "end";
        string _scriptsFolder = "scripts/";
        string _preCommandScriptText;

        string _zipPassword;
        #endregion

        #region Public Members
        /// <summary>
        /// Name of the file containing the first script, this script is executed at the beginning of process.
        /// Use forward slashes("/")
        /// </summary>
        public string StartScriptName
        {
            get { return _startScriptName; }
            set { _startScriptName = value; }
        }

        /// <summary>
        /// Name of the file containing last script executed.
        /// Use forward slashes("/")
        /// </summary>
        public string EndScriptName
        {
            get { return _endScriptName; }
            set { _endScriptName = value; }
        }

        /// <summary>
        /// Folder containing the sequenced scripts files to process as (000.script, 001.script etc)
        /// Use forward slashes("/")
        /// </summary>
        public string ScriptsFolder
        {
            get { return _scriptsFolder; }
            set { _scriptsFolder = value; }
        }

        /// <summary>
        /// Text preceding script to make something needed at the sql connection.
        /// </summary>
        public string PreCommandText
        {
            get { return _preCommandScriptText ?? string.Empty; }
            set { _preCommandScriptText = value;}
        }

        /// <summary>
        /// Password to open zip file.
        /// </summary>
        public string ZipPassword
        {
            get { return _zipPassword; }
            set { _zipPassword = value; }
        }
        
        /// <summary>
        /// Raised if the default location of the zip file can't be opened.
        /// </summary>
        public event MissingZipFileEventHandler ZipFileNotFound;
        #endregion

        #region IDBUpdaterProvider Implementation

        /// <summary>
        /// Return specified custom script.
        /// </summary>
        /// <param name="key">Script enum identification. Enums name will be used as id</param>
        public virtual TextReader GetCustomScript(Enum key)
        {
            return readFile(new MissingZipFileEventArgs(key));
        }

        /// <summary>
        /// return specified script to run as text.
        /// </summary>
        /// <param name="scriptNumber">int.MinValue for start; int.MaxValue for end or the number identifying the script.</param>
        public virtual TextReader GetScript(int scriptNumber)
        {
            return readFile(new MissingZipFileEventArgs(scriptNumber));
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Builds the archive path inside ScriptsFolder from the request. Start and end names get
        /// ".script" appended, so the default StartScriptName "start" becomes "start.script".
        /// Other numbers are padded to three digits: 7 gives "007.script"
        /// and 1234 stays "1234.script". A negative number such as -5 pads to "0-5.script".
        /// </summary>
        private string getDefaultFileName(MissingZipFileEventArgs args)
        {
            if (args.ScriptKey == null) //process scripts stored as scripts.
            {
                switch (args.ScriptNumber)
                {
                    case int.MinValue:
                        return Path.Combine(ScriptsFolder, StartScriptName + ".script");
                    case int.MaxValue:
                        return Path.Combine(ScriptsFolder, EndScriptName + ".script");
                    default:
                        // PadLeft only pads and never truncates, so numbers above 999 keep all
                        // their digits and sort after the padded ones only when compared
                        // numerically.
                        return Path.Combine(ScriptsFolder, args.ScriptNumber.ToString().PadLeft(3, '0') + ".script");
                }
            }
            else //process related script store as <presocketmessage>.script
            {
                // A custom key is formatted with the enum's ToString, so renaming an enum member
                // changes the archive name that is looked up.
                return Path.Combine(ScriptsFolder, args.ScriptKey + ".script");
            }
        }

        /// <summary>
        /// Only an IOException, such as a missing file or directory, falls back to asking the host.
        /// A ZipFilesProviderException for an empty archive, or any other failure, propagates
        /// unchanged.
        /// </summary>
        private TextReader readFile(MissingZipFileEventArgs args)
        {
            try
            {
                return openZipFile(getDefaultFileName(args));
            }
            catch (IOException)
            {
                return askForFile(args);
            }
        }

        /// <summary>
        /// Without a subscriber, or when the handler leaves ZipFilePath null, start and end scripts
        /// resolve to null and numbered or custom scripts throw. A path supplied by the handler
        /// that fails to open always throws, even for start and end scripts.
        /// </summary>
        private TextReader askForFile(MissingZipFileEventArgs args)
        {
            //raise event.
            if (ZipFileNotFound == null) return getEmptyScriptOrThrowException(args, null);
            // The handler is expected to fill args.ZipFilePath. The same args instance is read
            // back on the next line.
            ZipFileNotFound(this, args);

            if (args.ZipFilePath == null) return getEmptyScriptOrThrowException(args, null);

            try
            {
                return openZipFile(args.ZipFilePath);
            }
            catch (IOException ex)
            {
                throw new ZipFilesProviderException(string.Format("Missing zip file: searched location: {0}.\nException: {1}", args.ZipFilePath, ex.Message), ex);
            }
        }

        /// <summary>
        /// Returning null tells the caller there is nothing to run. Only the int.MinValue and
        /// int.MaxValue sentinels take that path.
        /// </summary>
        private TextReader getEmptyScriptOrThrowException(MissingZipFileEventArgs args, Exception ex)
        {
            //Only missing Start or End scripts are simply ignored. 
            if (int.MinValue == args.ScriptNumber || int.MaxValue == args.ScriptNumber)
            {
                return null; //no script to run.
            }
            throw new ZipFilesProviderException(string.Format("Missing zip file: searched location: {0}.\nException: {1}", args.ZipFilePath, ex == null ? string.Empty : ex.Message), ex);
        }

        /// <summary>
        /// Only the first entry of the archive is read. Any further entries are ignored. The
        /// returned reader owns the zip and file streams, so the caller must dispose it to release
        /// the file handle.
        /// </summary>
        private TextReader openZipFile(string fileName)
        {
            //Use stream oriented class to avoid double unzip : 1 to create destination, then copy as needed
            ZipInputStream zipReader = new ZipInputStream(File.OpenRead(fileName));
            // The password is set before GetNextEntry so that the first entry can be decrypted. A
            // null password is passed through unchanged.
            zipReader.Password = ZipPassword;
            ZipEntry entry;
            try
            {
                entry = zipReader.GetNextEntry();
            }
            catch
            {
                // A corrupt archive or a wrong password still releases the file handle.
                zipReader.Close();
                throw;
            }
            if (entry == null) //no directory or file
            {
                // Closing here releases the file handle, because no reader is returned for an
                // empty archive.
                zipReader.Close();
                throw new ZipFilesProviderException(string.Format("Zip file: {0} has no entry.", fileName));
            }
            // Script text is decoded as UTF-8 regardless of how the archive entries were written.
            return new StreamReader(zipReader, Encoding.UTF8);
        }
        #endregion
    }

}
