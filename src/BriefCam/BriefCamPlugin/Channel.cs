/*
 * Collects alerts, metadata and error codes for one camera channel so the host can fetch them by
 * polling. Plugin code pushes items in through the On* methods, and the host drains them through
 * the Get* methods. All three queues are guarded by one lock. Each push raises an event that
 * carries no data, so subscribers still have to call the matching Get* method to receive the
 * items. The capability properties are fixed, which makes this a passive, alerting channel. Frame
 * processing, plate recognition and image-area members throw NotSupportedException.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using SeeTec.VcaApi;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class Channel : IApiChannel2
    {
        #region Public properties

        public long ID { get; set; }
        public string ThirdpartyID { get; set; }
        public string Name { get; set; }
        public IPEndPoint CameraEndpoint { get; set; }
        /// <summary>
        /// These three getters return constants, so every channel reports the same metadata mode,
        /// rule mode and alerting type no matter how it is configured.
        /// </summary>
        public MetaDataMode SendingMetaData { get { return MetaDataMode.ExternalRules; } }
        public RuleMode RuleConfigurationMode { get { return RuleMode.Api; } }
        public AlertingType IsAlertingOrCounting { get { return AlertingType.Alerting; } }
        public bool Enabled { get; set; } = true;
        public DeviceType ThirdPartyChannelType { get; set; } = DeviceType.Camera;
        public List<Rule> Rules { get; set; } = new List<Rule>();
        /// <summary>
        /// Starts as Error. The setter raises nothing, so whoever assigns a new state must also
        /// call OnChannelStateChanged to notify subscribers.
        /// </summary>
        public ChannelState GetChannelState { get; set; } = ChannelState.Error;
        public string ConfigurationUrl { get; } = string.Empty;
        public string ViewUrl { get; } = string.Empty;
        public int NumberOfRules { get; }
        public List<Tuple<string, string>> GenericParameters { get; set; } = new List<Tuple<string, string>>();
        public Tuple<int, int> MinMaxFrameWidth { get; }
        public Tuple<int, int> MinMaxFrameHeight { get; }
        public Tuple<uint, uint> MinMaxMilliFramesPerSecond { get; }
        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers does not
        /// throw NullReferenceException.
        /// </summary>
        public event EventHandler<LPRMetaData> LPRMetaDataAvailable = delegate { };
        public event EventHandler AlertOccurred = delegate { };
        public event EventHandler CountChanged = delegate { };
        public event EventHandler ChannelStateChanged = delegate { };
        public event EventHandler ErrorOccured = delegate { };
        public event EventHandler MetaDataAvailable = delegate { };
        public event EventHandler ChannelChanged = delegate { };
        public IEnumerable<IImageArea> ImageAreas { get; set; } = new List<IImageArea>();

        public void SetExternalServiceParameters(string hostOrIP, int port)
        {
        }

        public void SetCredentials(string username, string password)
        {
        }

        /// <summary>
        /// Returns 0 without doing any setup work.
        /// </summary>
        public int InitPassiveChannel()
        {
            return 0;
        }

        public void AddRuleXml(string xml)
        {
        }
        #endregion

        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through an
        /// ApiChannel reference. Under the lock it copies the queued alerts and then clears them,
        /// so each alert is returned by exactly one call.
        /// </summary>
        List<SeeTec.VcaApi.Alert> ApiChannel.GetAlerts()
        {
            lock (_accessLock)
            {
                // An empty queue returns a fresh list and skips the debug log, so idle polls add
                // nothing to the log.
                if (_alertList.Count == 0) return new List<SeeTec.VcaApi.Alert>();
                // The copy is taken before the Clear, so the returned list is separate from the
                // queue and is not affected by later alerts.
                var alarms = new List<SeeTec.VcaApi.Alert>(_alertList);
                Plugin.Logger.Debug($"GetAlerts({Name}): {_alertList.Count}");
                _alertList.Clear();
                return alarms;
            }
        }

        public List<Tuple<uint, float, float, float, float, string>> GetAllNumericParameters()
        {
            return new List<Tuple<uint, float, float, float, float, string>>();
        }

        public List<Count> GetCountList()
        {
            return new List<Count>();
        }

        public string GetErrorDescription(int errorNumber)
        {
            return string.Empty;
        }

        /// <summary>
        /// Uses the same copy-and-clear drain under the lock as GetAlerts, but it logs the count on
        /// every call, including zero.
        /// </summary>
        public List<int> GetErrorList()
        {
            lock (_accessLock)
            {
                Plugin.Logger.Debug($"GetErrorList: {_errorList.Count}");
                var errors = new List<int>(_errorList);
                _errorList.Clear();
                return errors;
            }
        }

        /// <summary>
        /// Drains queued metadata the same way: it copies under the lock and clears, so each item
        /// is handed out once.
        /// </summary>
        public List<MetaData> GetMetaDataList()
        {
            lock (_accessLock)
            {
                Plugin.Logger.Debug($"GetMetaDataList: {_metadataList.Count}");
                var metadata = new List<MetaData>(_metadataList);
                _metadataList.Clear();
                return metadata;
            }
        }

        public float GetNumericParameter(uint parameter)
        {
            return 0;
        }

        public string GetRuleXml(uint ruleIndex)
        {
            return string.Empty;
        }

        public void SetNumericParameter(uint parameter, float value)
        {
        }

        public void SetRuleXml(uint ruleIndex, string xml)
        {
        }

        #region Not supported

        public int LPRCount { get { return 0; } }
        /// <summary>
        /// Everything in this region throws NotSupportedException, so callers must not use this
        /// channel for active frame processing, plate recognition or image areas.
        /// </summary>
        public IImageArea CreateImageArea(string id, string name, Rect area, bool enabled)
        {
            throw new NotSupportedException();
        }

        public void DeleteImageArea(string id)
        {
            throw new NotSupportedException();
        }

        public void DoLPR()
        {
            throw new NotSupportedException();
        }

        public int InitActiveChannel(int width, int height, int numberOfColors)
        {
            throw new NotSupportedException();
        }

        public MetaData ProcessFrame(byte[] frame, long timeStamp)
        {
            throw new NotSupportedException();
        }

        public int ProcessFrameAsync(byte[] frame, long timeStamp, AsyncCallback callback)
        {
            throw new NotSupportedException();
        }

        public LPRMetaData ProcessFrameLPR(byte[] frame, long timeStamp)
        {
            throw new NotSupportedException();
        }

        public Task<LPRMetaData> ProcessFrameLPRAsync(byte[] frame, long timeStamp)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Private properties

        private readonly object _accessLock = new object();
        /// <summary>
        /// The maximum number of undrained alerts kept by OnAlertOccurred.
        /// </summary>
        private readonly int _alertsCacheSize = 1000;
        private List<SeeTec.VcaApi.Alert> _alertList = new List<SeeTec.VcaApi.Alert>();
        private List<int> _errorList = new List<int>();
        private List<MetaData> _metadataList = new List<MetaData>();
        #endregion

        #region Public methods

        /// <summary>
        /// Queues one alert under the lock, discarding the oldest alert if the cache is full, and
        /// then signals AlertOccurred.
        /// </summary>
        public void OnAlertOccurred(SeeTec.VcaApi.Alert alert)
        {
            Plugin.Logger.Debug($"AlertOccurred(ThirdpartyEventId = {alert.ThirdpartyEventId}; AlertingRuleIndex = {alert.AlertingRuleIndex}; TimeOfEvent = {alert.TimeOfEvent})");
            lock (_accessLock)
            {
                // Once 1000 alerts are waiting, the 1001st removes index 0 before being added, so
                // the count stays at 1000 and only the newest alerts survive.
                if (_alertList.Count == _alertsCacheSize)
                {
                    _alertList.RemoveAt(0);
                }
                _alertList.Add(alert);
            }
            // Raised after the lock is released. Handlers receive EventArgs.Empty and must call
            // GetAlerts to get the alert.
            AlertOccurred(this, EventArgs.Empty);
        }

        public void OnMetaDataAvailable(MetaData metadata)
        {
            lock (_accessLock)
            {
                // This queue has no size cap, so metadata keeps accumulating until GetMetaDataList
                // drains it.
                _metadataList.Add(metadata);
            }
            MetaDataAvailable(this, EventArgs.Empty);
        }

        /// <summary>
        /// Appends the rule to the public Rules list without taking _accessLock, then raises
        /// ChannelChanged.
        /// </summary>
        public void OnRuleAdded(Rule rule)
        {
            Plugin.Logger.Debug($"RuleAdded(ThirdPartyID = {rule.ThirdPartyID}; Name = {rule.Name})");
            Rules.Add(rule);
            OnChannelChanged();
        }

        public void OnChannelStateChanged()
        {
            ChannelStateChanged(this, EventArgs.Empty);
        }

        public void OnChannelChanged()
        {
            ChannelChanged(this, EventArgs.Empty);
        }
        #endregion

        #region Not implemented

        public void Dispose()
        {
        }
        #endregion
    }
}
