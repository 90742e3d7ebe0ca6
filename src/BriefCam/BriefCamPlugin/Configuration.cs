/*
 * Holds the plugin's listening URL, monitoring intervals and HTTP timeout, each with a built-in
 * default. It reloads them from a key=value text file whenever a FileMonitoringService reports
 * that the file changed. Initialize must run before Load, because Load reads the file path from
 * that service. Lines that fail to parse are logged and skipped, and the affected setting keeps
 * its previous value.
 */
using System;
using System.IO;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class Configuration : IDisposable
    {
        #region Public properties

        /// <summary>
        /// Defaults stay in effect until Load reads a matching key. The three intervals are in
        /// milliseconds.
        /// </summary>
        public string EventsListeningUrl { get; private set; } = @"http://*:7073/Events/";
        public int ConnectionMonitoringInterval { get; private set; } = 10000; // msec
        public int CamerasMonitoringInterval { get; private set; } = 60000; // msec
        public int HttpRequestTimeout { get; private set; } = 30000; // msec
        #endregion

        #region Private fields

        private string _fileName;
        private FileMonitoringService _configurationFile;
        #endregion

        #region Constructors

        public Configuration(string fileName)
        {
            _fileName = fileName;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Starts watching the file but does not load it, so values stay at their defaults until
        /// the file changes or Load is called explicitly.
        /// </summary>
        public void Initialize()
        {
            _configurationFile = new FileMonitoringService(_fileName);
            _configurationFile.Changed += _configurationFile_Changed;
            _configurationFile.Start();
        }

        /// <summary>
        /// Close the monitoring file.
        /// </summary>
        public void Dispose()
        {
            // Only a running watcher is unsubscribed and stopped, so calling Dispose before
            // Initialize, or twice, does nothing.
            if (_configurationFile != null && _configurationFile.IsRunning)
            {
                _configurationFile.Changed -= _configurationFile_Changed;
                _configurationFile.Stop();
            }
        }

        /// <summary>
        /// Called synchronously on the watcher's callback thread after its 300 ms pause.
        /// </summary>
        private void _configurationFile_Changed(string filePath)
        {
            Load();
        }

        /// <summary>
        /// Read from configuration file named '_fileName' the parameters value.
        /// </summary>
        public void Load()
        {
            Plugin.Logger.Info($"Load configuration file '{_configurationFile.FilePath}'.");
            var readText = File.ReadAllLines(_configurationFile.FilePath);
            foreach (var line in readText)
            {
                try
                {
                    // Splits on every '=' and keeps the first two pieces. For example,
                    // "HttpRequestTimeout = 45000" gives key "HttpRequestTimeout" and value
                    // "45000", and "a=b=c" gives value "b". A line without '=' throws
                    // IndexOutOfRangeException, which the catch below logs.
                    var key = line.Split('=')[0].Trim();
                    var value = line.Split('=')[1].Trim();
                    // Keys are matched case-sensitively against the property names. Unknown keys
                    // are silently ignored.
                    if (key == nameof(EventsListeningUrl))
                    {
                        EventsListeningUrl = value;
                    }
                    else if (key == nameof(ConnectionMonitoringInterval))
                    {
                        // Convert.ToInt32 throws FormatException for non-numeric text and
                        // OverflowException for values outside the int range. Either is caught and
                        // logged, and the old value is kept.
                        ConnectionMonitoringInterval = Convert.ToInt32(value);
                    }
                    else if (key == nameof(CamerasMonitoringInterval))
                    {
                        CamerasMonitoringInterval = Convert.ToInt32(value);
                    }
                    else if (key == nameof(HttpRequestTimeout))
                    {
                        HttpRequestTimeout = Convert.ToInt32(value);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Logger.Error($"Failed to load configuration file, line '{line}'. Details: {ex.Message}");
                }
            }

            // Logs the resulting settings even when some lines failed.
            PrintParamters();
        }

        public void PrintParamters()
        {
            Plugin.Logger.Info($"Parameters:\n- {nameof(EventsListeningUrl)} = {EventsListeningUrl}\n- {nameof(ConnectionMonitoringInterval)} = {ConnectionMonitoringInterval}\n- {nameof(CamerasMonitoringInterval)} = {CamerasMonitoringInterval}\n- {nameof(HttpRequestTimeout)} = {HttpRequestTimeout}");
        }
        #endregion
    }
}
