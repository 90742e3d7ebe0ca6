/*
 * Watches a single file with a FileSystemWatcher and re-raises its creation, change, rename and
 * deletion as Action events that carry the full path. The constructor resolves a relative path
 * against the directory of the executing assembly. Start builds and enables the watcher. Stop
 * disables it, detaches the handlers and disposes it. Change notifications pause further events
 * while subscribers run, which collapses repeated notifications for one write into fewer
 * callbacks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class FileMonitoringService
    {
        #region Public properties

        /// <summary>
        /// Returns the absolute path computed in the constructor, not the path as passed in.
        /// </summary>
        public string FilePath
        {
            get { return MonitoringFileAbsolutePath; }
        }
        public string FileName
        {
            get { return MonitoringFileName; }
        }
        public event Action<string> Created = delegate { };
        public event Action<string> Changed = delegate { };
        public event Action<string, string> Renamed = delegate { };
        public event Action<string> Deleted = delegate { };
        #endregion

        #region Private properties

        private FileSystemWatcher _fileWatcher;
        /// <summary>
        /// Both values are fixed in the constructor and read by Start to configure the watcher.
        /// </summary>
        protected readonly string MonitoringFileAbsolutePath;
        protected readonly string MonitoringFileName;
        #endregion

        #region Constructors

        /// <summary>
        /// Initialize file watcher object.
        /// </summary>
        /// <param name="filePath">Monitoring file path.</param>
        public FileMonitoringService(string filePath)
        {
            // Empty strings are rejected as well as null, and both throw ArgumentNullException.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            MonitoringFileAbsolutePath = GetAbsolutePath(filePath);
            // Taken from the argument as given, so "cfg/plugin.conf" yields "plugin.conf", the
            // name used as the watcher filter.
            MonitoringFileName = Path.GetFileName(filePath);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// False before Start and after Stop, because Stop clears EnableRaisingEvents on the
        /// watcher it leaves referenced.
        /// </summary>
        public virtual bool IsRunning
        {
            get
            {
                return _fileWatcher != null && _fileWatcher.EnableRaisingEvents;
            }
        }

        /// <summary>
        /// Start file monitoring service.
        /// </summary>
        public virtual void Start()
        {
            // Watches only the file's own directory, filtered to the exact file name. The FileName
            // filter reports creation, deletion and renaming, and LastWrite reports content
            // changes.
            _fileWatcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(MonitoringFileAbsolutePath),
                Filter = MonitoringFileName,
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
            };

            _fileWatcher.Created += ConfigurationFileWatcherOnCreated;
            _fileWatcher.Changed += ConfigurationFileWatcherOnChanged;
            _fileWatcher.Renamed += ConfigurationFileWatcherOnRenamed;
            _fileWatcher.Deleted += ConfigurationFileWatcherOnDeleted;
            // Notifications only start once every handler is attached, so no event can arrive on a
            // half-wired watcher.
            _fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Stop file monitoring servie.
        /// </summary>
        public virtual void Stop()
        {
            if (_fileWatcher != null)
            {
                // Raising is switched off before the handlers are detached, so no new callback
                // starts while teardown is in progress.
                _fileWatcher.EnableRaisingEvents = false;

                _fileWatcher.Created -= ConfigurationFileWatcherOnCreated;
                _fileWatcher.Changed -= ConfigurationFileWatcherOnChanged;
                _fileWatcher.Renamed -= ConfigurationFileWatcherOnRenamed;
                _fileWatcher.Deleted -= ConfigurationFileWatcherOnDeleted;

                _fileWatcher.Dispose();
            }
        }
        #endregion

        #region Private events

        /// <summary>
        /// Fire created event.
        /// </summary>
        private void ConfigurationFileWatcherOnCreated(object sender, FileSystemEventArgs e)
        {
            Created(e.FullPath);
        }

        /// <summary>
        /// Fire change event.
        /// </summary>
        private void ConfigurationFileWatcherOnChanged(object sender, FileSystemEventArgs e)
        {
            // Only genuine Changed notifications are forwarded. Other change types arriving
            // through this handler are dropped.
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                try
                {
                    // While raising is off, notifications during the 300 ms sleep and the
                    // subscriber call are not delivered. This lets a burst of writes for one save
                    // produce a single reload.
                    _fileWatcher.EnableRaisingEvents = false;
                    Thread.Sleep(300);
                    Changed(e.FullPath);
                }
                finally
                {
                    // Re-enabled in finally, so watching resumes even if a subscriber such as
                    // Configuration.Load throws.
                    _fileWatcher.EnableRaisingEvents = true;
                }
            }
        }

        private void ConfigurationFileWatcherOnRenamed(object sender, RenamedEventArgs e)
        {
            Renamed(e.OldFullPath, e.FullPath);
        }

        private void ConfigurationFileWatcherOnDeleted(object sender, FileSystemEventArgs e)
        {
            Deleted(e.FullPath);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Return the absolute path of 'fileName' argument.
        /// If 'fileName' is relative the search in directory where
        ///         this assembley reside and return the combination.
        /// </summary>
        private string GetAbsolutePath(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            // A rooted path such as "C:\cfg\plugin.conf" is returned unchanged. "plugin.conf" is
            // combined with the assembly directory.
            if (Path.IsPathRooted(fileName))
            {
                return fileName;
            }

            return Path.Combine(GetBaseDirectory(), fileName);
        }

        /// <summary>
        /// Return the directory in which this assemley reside.
        /// </summary>
        private string GetBaseDirectory()
        {
            // Uses the location of the assembly containing this class, so relative paths do not
            // depend on the process's working directory.
            return new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
        }
        #endregion
    }
}
