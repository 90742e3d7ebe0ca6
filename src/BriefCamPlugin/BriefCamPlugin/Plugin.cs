/*
 * Bridges a BriefCam server to the VCA plugin interface by mapping each BriefCam camera to a
 * Channel and each alert to a VCA Alert on that channel. SetExternalServiceParameters and
 * SetCredentials fill fields that Init reads when it builds the BriefCam client, subscribes to its
 * events and starts it, so they must be called first. On connect, rule names saved beside the
 * assembly are loaded and cameras are turned into channels; camera events toggle channel Enabled,
 * and alerts register rule names they have not seen before and persist them. Logger and
 * Configuration are static, so every instance shares them. Dispose empties channels and the rule
 * cache and releases the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using NLog;
using NLog.Config;
using SeeTec.VcaApi;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class Plugin : IApiDevice2
    {
        private string _externalAddress;
        private int _externalPort;
        private string _username;
        private string _password;
        private BriefCam _briefCam;
        /// <summary>
        /// Camera ID to the rule names seen for it, in first-seen order; mirrored line by line into
        /// BriefCamPluginRules.txt by SaveRule and read back by LoadRules.
        /// </summary>
        private Dictionary<int, List<string>> _camerasRules = new Dictionary<int, List<string>>();

        /// <summary>
        /// Static, so the first Init that finds it null configures NLog for every Plugin instance
        /// in the process.
        /// </summary>
        public static Logger Logger { get; private set; }
        public static Configuration Configuration { get; private set; }

        #region IApiDevice2

        public string PluginManufacture => FileVersionInfo.GetVersionInfo(typeof(Plugin).Assembly.Location).CompanyName;
        public string PluginName => FileVersionInfo.GetVersionInfo(typeof(Plugin).Assembly.Location).FileDescription;
        public string PluginVersion => FileVersionInfo.GetVersionInfo(typeof(Plugin).Assembly.Location).ProductVersion;

        public List<ApiChannel> Channels { get; set; } = new List<ApiChannel>();
        public List<Tuple<string, string>> ChannelTypesAvailable { get; set; } = new List<Tuple<string, string>>();

        public bool IsObjectTrackingAvailable => true;
        public bool IsLPRAvailable => false;
        public DeviceType PluginType => DeviceType.Passive;

        /// <summary>
        /// Both events start with an empty handler, so DeviceChanged(...) can be raised below
        /// without a null check when nobody has subscribed.
        /// </summary>
        public event EventHandler DeviceChanged = (sender, e) => { };
        public event EventHandler ErrorOccurred = (sender, e) => { };

        /// <summary>
        /// Rules are loaded before channels are discovered because AddNewChannel attaches each
        /// camera's saved rules; both steps are skipped while data is present, so a reconnect keeps
        /// existing channels until Dispose clears them.
        /// </summary>
        private void _briefCam_Connected(object sender, string connectionStateDescription)
        {
            Logger.Info("BriefCam connected.");

            // Load rules if necessary.
            if (!_camerasRules.Any())
                LoadRules();

            // Discover channels if necessary.
            if (!Channels.Any())
                DiscoverChannels();

            DeviceChanged(this, EventArgs.Empty);
        }

        private void _briefCam_Disconnected(object sender, string connectionStateDescription)
        {
            Logger.Info("BriefCam disconnected.");
            DeviceChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Alerts for a camera with no channel are dropped. Each rule name in the alert yields its
        /// own VCA alert, all carrying the same AlertID as event id.
        /// </summary>
        private void _briefCam_Alert(object sender, Alert alert)
        {
            Logger.Info($"BriefCam alert received: {alert}.");
            var channel = Channels.FirstOrDefault(ch => ch.ThirdpartyID == alert.CameraID.ToString());
            if (channel == null) return;

            foreach (var ruleName in alert.RuleNamesList)
            {
                // The check uses the rule cache, not the channel; an unseen rule is persisted and
                // attached to the channel before GetRuleIndex looks it up by name below.
                if (!IsRuleExist(alert.CameraID, ruleName))
                {
                    SaveRule(alert.CameraID, ruleName);
                    (channel as Channel).OnRuleAdded(CreateRule(ruleName));
                }

                // AlertingRuleIndex is the rule's position in channel.Rules, or -1 if absent;
                // TimeOfEvent is Unix milliseconds from DateTimeToLong.
                var apiAlert = new SeeTec.VcaApi.Alert
                {
                    ThirdpartyEventId = alert.AlertID.ToString(),
                    AlertingRuleIndex = GetRuleIndex(channel as Channel, ruleName),
                    TimeOfEvent = DateTimeToLong(alert.StartTime)
                };
                if (alert.Object != null)
                {
                    // BreakingRule uses the same ruleName.GetHashCode() value that CreateRule
                    // stores as the rule's ThirdPartyID, tying the object to its rule.
                    apiAlert.TObject = new SeeTec.VcaApi.TrackingObject
                    {
                        ID = alert.Object.ObjectId,
                        Classification = ConvertClassification(alert.Object.HighLevelClassification),
                        BreakingRule = ruleName.GetHashCode()
                    };
                    if (alert.Object.ExtendedMetadata != null)
                    {
                        if (alert.Object.ExtendedMetadata.ObjectClasses != null && alert.Object.ExtendedMetadata.ObjectClasses.DetailedClasses != null && alert.Object.ExtendedMetadata.ObjectClasses.DetailedClasses.Any())
                        {
                            // The detailed class with the highest value wins, e.g. {7: 0.2, 9:
                            // 0.7} gives 9, which ConvertSubtypeVehicle turns into Car; for other
                            // classifications the subtype is ignored.
                            int subtype = alert.Object.ExtendedMetadata.ObjectClasses.DetailedClasses.OrderByDescending(d => d.Value).First().Key;
                            if (apiAlert.TObject.Classification == TrackingObjectClassification.Human)
                            {
                                apiAlert.TObject.SubtypeHuman = ConvertSubtypeHuman(subtype);
                            }
                            else if (apiAlert.TObject.Classification == TrackingObjectClassification.Vehicle)
                            {
                                apiAlert.TObject.SubtypeVehicle = ConvertSubtypeVehicle(subtype);
                            }
                        }
                    }
                }
                (channel as Channel).OnAlertOccurred(apiAlert);
            }
        }

        /// <summary>
        /// A camera already known by ThirdpartyID is re-enabled rather than added again, so its
        /// channel and rules are kept.
        /// </summary>
        private void _briefCam_CameraAdded(object sender, Camera camera)
        {
            Logger.Info($"BriefCam camera added: {camera}.");
            var ch = Channels.FirstOrDefault(c => c.ThirdpartyID == camera.ID.ToString());
            if (ch == null)
            {
                AddNewChannel(camera);
            }
            else
            {
                (ch as Channel).Enabled = true;
                (ch as Channel).OnChannelChanged();
            }
            DeviceChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removed cameras only disable their channel; the channel stays in Channels, so a later
        /// CameraAdded re-enables it.
        /// </summary>
        private void _briefCam_CameraRemoved(object sender, Camera camera)
        {
            Logger.Info($"BriefCam camera removed: {camera}.");
            var ch = Channels.FirstOrDefault(c => c.ThirdpartyID == camera.ID.ToString());
            if (ch != null)
            {
                (ch as Channel).Enabled = false;
                (ch as Channel).OnChannelChanged();
            }
            DeviceChanged(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Hooking AssemblyResolve in the static constructor runs it before any instance member, so
        /// NLog can be served from the embedded resource when the runtime cannot find it.
        /// </summary>
        static Plugin()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only requests whose name starts with NLog are answered, from the resource named by
            // namespace plus ".lib.NLog.dll"; returning null leaves other lookups to the runtime.
            if (args.Name.StartsWith("NLog"))
            {
                byte[] data;
                using (Stream resFilestream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Plugin).Namespace + ".lib.NLog.dll"))
                {
                    data = new byte[resFilestream.Length];
                    resFilestream.Read(data, 0, data.Length);
                }
                return Assembly.Load(data);
            }
            return null;
        }

        public void SetExternalServiceParameters(string hostOrIP, int port)
        {
            _externalAddress = hostOrIP;
            _externalPort = port;
        }

        public void SetCredentials(string username, string password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>
        /// NLog is set up once from BriefCamPluginNLog.config next to the assembly. The method
        /// returns 0 on every path that completes.
        /// </summary>
        public int Init()
        {
            if (Logger == null)
            {
                //logging configuration
                string configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BriefCamPluginNLog.config");
                LogManager.Configuration = new XmlLoggingConfiguration(configPath);
                Logger = LogManager.GetLogger("BriefCamPlugin");
            }
            Logger.Info($"Init(username = '{this._username}'; password = '<hidden>')");

            if (Configuration == null)
            {
                // Once Configuration is non-null, later Init calls skip this block, including
                // after a Load that failed and fell back to logging the parameters.
                try
                {
                    Configuration = new Configuration("BriefCamPluginConfiguration.txt");
                    Configuration.Initialize();
                    Configuration.Load();
                }
                catch (Exception e)
                {
                    Logger.Warn($"Failed to load configuration file 'BriefCamPluginConfiguration.txt', will contunie with default parameters. Details: {e.Message}");
                    Configuration.PrintParamters();
                }
            }

            // Tearing down first lets repeated Init calls start from no client, no channels and an
            // empty rule cache; rules are reloaded from the file on the next connect.
            Dispose();
            _briefCam = new BriefCam(_externalAddress, _username, _password, Configuration.EventsListeningUrl);
            _briefCam.Connected += _briefCam_Connected;
            _briefCam.Disconnected += _briefCam_Disconnected;
            _briefCam.Alert += _briefCam_Alert;
            _briefCam.CameraAdded += _briefCam_CameraAdded;
            _briefCam.CameraRemoved += _briefCam_CameraRemoved;
            // The handlers are attached before Start, so events raised once the client runs reach
            // this plugin.
            _briefCam.Start();

            return 0;
        }

        /// <summary>
        /// Channels are disposed before the list is cleared, and the client's handlers are detached
        /// before Stop, so events raised while stopping no longer reach this plugin. With _briefCam
        /// set to null, a second call only clears empty collections.
        /// </summary>
        public void Dispose()
        {
            //clear channels
            _camerasRules.Clear();
            Channels.ForEach(ch => ch.Dispose());
            Channels.Clear();
            if (_briefCam != null)
            {
                _briefCam.Connected -= _briefCam_Connected;
                _briefCam.Disconnected -= _briefCam_Disconnected;
                _briefCam.Alert -= _briefCam_Alert;
                _briefCam.CameraAdded -= _briefCam_CameraAdded;
                _briefCam.CameraRemoved -= _briefCam_CameraRemoved;
                _briefCam.Stop();
                _briefCam.Dispose();
                _briefCam = null;
            }
        }


        /// <summary>
        /// Creates nothing: it finds an already discovered channel by Name ("BriefCam_" plus the
        /// camera name) and gives it the host's ID and endpoint, returning null when none matches.
        /// IPAddress.Parse throws FormatException if hostOrIP is a host name.
        /// </summary>
        public ApiChannel CreateNewChannel(string name, long ID, string hostOrIP, int port)
        {
            Logger.Debug($"CreateNewChannel(name = '{name}'; ID = '{ID}'; hostOrIP = '{hostOrIP}'; port = '{port}')");
            var channel = Channels.FirstOrDefault(ch => ch.Name == name);
            if (channel != null)
            {
                channel.ID = ID;
                channel.CameraEndpoint = new IPEndPoint(IPAddress.Parse(hostOrIP), port);
            }
            return channel;
        }

        /// <summary>
        /// An unknown ID is ignored and 0 is returned either way; the camera's rule names stay
        /// cached, so a recreated channel gets them back.
        /// </summary>
        public int DeleteChannel(string thirdPartyID)
        {
            Logger.Debug($"DeleteChannel(thirdPartyID = '{thirdPartyID}')");
            var channel = Channels.FirstOrDefault(ch => ch.ThirdpartyID == thirdPartyID);
            if (channel != null)
            {
                Channels.Remove(channel);
                channel.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Codes not listed here, such as 12, map to Undefined; for example 8 maps to Car.
        /// </summary>
        private TrackingObjectClassificationSubtypeVehicle ConvertSubtypeVehicle(int subtype)
        {
            switch (subtype)
            {
                case 6: return TrackingObjectClassificationSubtypeVehicle.Bicycle;
                case 7:
                case 8:
                case 9: return TrackingObjectClassificationSubtypeVehicle.Car;
                case 10: return TrackingObjectClassificationSubtypeVehicle.MotorBike;
                case 11: return TrackingObjectClassificationSubtypeVehicle.Bus;
                case 13: return TrackingObjectClassificationSubtypeVehicle.Truck;
            }
            return TrackingObjectClassificationSubtypeVehicle.Undefined;
        }

        private TrackingObjectClassificationSubtypeHuman ConvertSubtypeHuman(int subtype)
        {
            switch (subtype)
            {
                case 0:
                case 2: return TrackingObjectClassificationSubtypeHuman.Male;
                case 1:
                case 3: return TrackingObjectClassificationSubtypeHuman.Female;
            }
            return TrackingObjectClassificationSubtypeHuman.Undefined;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so null or any other string falls to Object.
        /// </summary>
        private TrackingObjectClassification ConvertClassification(string classification)
        {
            switch (classification)
            {
                case "Person": return TrackingObjectClassification.Human;
                case "TwoWheels":
                case "FourWheels": return TrackingObjectClassification.Vehicle;
                case "Animal": return TrackingObjectClassification.Animal;
                default: return TrackingObjectClassification.Object;
            }
        }

        /// <summary>
        /// Converts to UTC first, so local times are handled; for example 1970-01-01 00:00:01 UTC
        /// yields 1000.
        /// </summary>
        private long DateTimeToLong(DateTime time)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)(time.ToUniversalTime() - origin).TotalMilliseconds;
        }

        /// <summary>
        /// Every returned camera is added without checking for an existing channel, so this relies
        /// on being called only while Channels is empty.
        /// </summary>
        private void DiscoverChannels()
        {
            Logger.Info("DiscoverChannels() started.");

            var cameras = _briefCam.GetCameras();
            foreach (var camera in cameras)
            {
                AddNewChannel(camera);
            }

            Logger.Info($"DiscoverChannels() returned {Channels.Count} channels.");
        }

        /// <summary>
        /// The "BriefCam_" prefix is what CreateNewChannel's name lookup expects. Saved rules are
        /// attached before the channel is added and announced.
        /// </summary>
        private void AddNewChannel(Camera camera)
        {
            Channel channel = new Channel();
            channel.ThirdpartyID = camera.ID.ToString();
            channel.Name = "BriefCam_" + camera.Name;
            channel.GetChannelState = ChannelState.Recording;
            channel.Enabled = true;
            if (_camerasRules.ContainsKey(camera.ID))
            {
                foreach (var ruleName in _camerasRules[camera.ID])
                {
                    channel.OnRuleAdded(CreateRule(ruleName));
                }
            }
            Channels.Add(channel);
            channel.OnChannelChanged();
        }

        /// <summary>
        /// Returns the index of the first rule with that name, or -1.
        /// </summary>
        private int GetRuleIndex(Channel channel, string ruleName)
        {
            for (int i = 0; i < channel.Rules.Count; i++)
            {
                if (channel.Rules[i].Name == ruleName)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// ThirdPartyID is the name's hash code as text, the same number alerts put in
        /// BreakingRule.
        /// </summary>
        private Rule CreateRule(string ruleName)
        {
            return new Rule
            {
                ThirdPartyID = ruleName.GetHashCode().ToString(),
                Name = ruleName,
                Type = RuleType.ObjectTracking,
                Enabled = true
            };
        }

        private bool IsRuleExist(int cameraId, string ruleName)
        {
            if (!_camerasRules.ContainsKey(cameraId)) return false;
            if (!_camerasRules[cameraId].Contains(ruleName)) return false;
            return true;
        }

        /// <summary>
        /// A duplicate returns before any write. Otherwise the whole cache is rewritten each time,
        /// one "cameraId,ruleName" line per rule, e.g. camera 5 with rule Zone A gives "5,Zone A".
        /// </summary>
        private void SaveRule(int cameraId, string ruleName)
        {
            Logger.Info($"SaveRule(cameraId = {cameraId}; ruleName = {ruleName}).");

            if (!_camerasRules.ContainsKey(cameraId))
                _camerasRules[cameraId] = new List<string>();
            if (_camerasRules[cameraId].Contains(ruleName))
                return;
            _camerasRules[cameraId].Add(ruleName);

            //save into a file
            var sb = new StringBuilder();
            foreach(var key in _camerasRules)
            {
                foreach (var rule in key.Value)
                {
                    sb.AppendLine($"{key.Key},{rule}");
                }
            }
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BriefCamPluginRules.txt");
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// Entries are appended to the cache, which the Connected handler ensures is empty; a
        /// missing file leaves it empty.
        /// </summary>
        private void LoadRules()
        {
            Logger.Info("LoadRules() started.");

            //load from a file
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BriefCamPluginRules.txt");
            if (!File.Exists(path)) return;
            var lines = File.ReadAllLines(path);
            foreach (var line in lines)
            {
                // Splitting into at most two parts keeps commas inside rule names: "5,a,b" gives
                // camera 5 and rule "a,b".
                var pair = line.Split(new[] { ',' }, 2);
                var cameraId = Convert.ToInt32(pair[0]);
                var ruleName = pair[1];
                if (!_camerasRules.ContainsKey(cameraId))
                    _camerasRules[cameraId] = new List<string>();
                _camerasRules[cameraId].Add(ruleName);
            }

            Logger.Info($"LoadRules() returned {lines.Length} rules.");
        }
    }
}
