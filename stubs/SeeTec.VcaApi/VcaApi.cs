// Stand-in for SeeTec.VcaApi, the VCA plug-in API through which the Cayuga video
// management system loads a plug-in. The real API ships with the host and can't be had:
// this holds only the members that the BriefCam plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Net;

namespace SeeTec.VcaApi
{
    public interface IApiDevice2 : IDisposable
    {
        string PluginManufacture { get; }
        string PluginName { get; }
        string PluginVersion { get; }
        List<ApiChannel> Channels { get; }
        event EventHandler DeviceChanged;
        void SetExternalServiceParameters(string hostOrIP, int port);
        void SetCredentials(string username, string password);
        int Init();
        ApiChannel CreateNewChannel(string name, long ID, string hostOrIP, int port);
        int DeleteChannel(string thirdPartyID);
    }

    public interface ApiChannel : IDisposable
    {
        long ID { get; set; }
        string ThirdpartyID { get; }
        string Name { get; }
        IPEndPoint CameraEndpoint { get; set; }
        bool Enabled { get; }
        List<Rule> Rules { get; }
        event EventHandler AlertOccurred;
        List<Alert> GetAlerts();
    }

    public interface IApiChannel2 : ApiChannel
    {
    }

    public interface IImageArea
    {
    }

    public class Alert
    {
        public string ThirdpartyEventId { get; set; }
        public int AlertingRuleIndex { get; set; }
        public long TimeOfEvent { get; set; }
        public TrackingObject TObject { get; set; }
    }

    public class TrackingObject
    {
        public long ID { get; set; }
        public TrackingObjectClassification Classification { get; set; }
        public TrackingObjectClassificationSubtypeHuman SubtypeHuman { get; set; }
        public TrackingObjectClassificationSubtypeVehicle SubtypeVehicle { get; set; }
        public int BreakingRule { get; set; }
    }

    public class Rule
    {
        public string ThirdPartyID { get; set; }
        public string Name { get; set; }
        public RuleType Type { get; set; }
        public bool Enabled { get; set; }
    }

    public class MetaData
    {
    }

    public class LPRMetaData
    {
    }

    public class Count
    {
    }

    public enum DeviceType { Camera, Passive }
    public enum ChannelState { Error, Recording }
    public enum MetaDataMode { ExternalRules }
    public enum RuleMode { Api }
    public enum AlertingType { Alerting }
    public enum RuleType { ObjectTracking }
    public enum TrackingObjectClassification { Object, Human, Vehicle, Animal }
    public enum TrackingObjectClassificationSubtypeHuman { Undefined, Male, Female }
    public enum TrackingObjectClassificationSubtypeVehicle { Undefined, Bicycle, Car, MotorBike, Bus, Truck }
}
