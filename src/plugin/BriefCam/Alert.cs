/*
 * Data shapes for an alert posted to the plugin's HTTP listener. An Alert carries camera, timing
 * and rule fields plus a nested ObjectType, whose ExtendedMetadata holds keyed attribute scores
 * and class scores. BriefCam.ProcessEvent fills them from the posted JSON with a plain
 * JavaScriptSerializer, so these property names decide which JSON keys are read.
 */
using System;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class Alert
    {
        public int AlertID { get; set; }
        public string CameraName { get; set; }
        public int CameraID { get; set; }
        public long ExternalCameraID { get; set; }
        public DateTime AlertTime { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string RuleName { get; set; }
        /// <summary>
        /// Splits RuleName on commas with no trimming and no removal of empty entries: "A,B" gives
        /// ["A","B"] and "A, B" gives ["A"," B"]. A null or empty RuleName yields an empty array
        /// rather than Split's [""].
        /// </summary>
        public string[] RuleNamesList
        {
            get
            {
                if (string.IsNullOrEmpty(RuleName))
                    return new string[0];

                return RuleName.Split(',');
            }
        }
        public ObjectType Object { get; set; }

        /// <summary>
        /// Two alerts are equal when their AlertID matches, whatever their other fields hold.
        /// GetHashCode uses the same key, so alerts behave consistently in sets and dictionary
        /// keys.
        /// </summary>
        public override bool Equals(object obj)
        {
            var alert = obj as Alert;
            return alert != null &&
                   AlertID.Equals(alert.AlertID);
        }
        public override int GetHashCode()
        {
            return AlertID.GetHashCode();
        }
        public override string ToString()
        {
            return $"AlertID = {AlertID}; CameraName = {CameraName}; RuleName = {RuleName}";
        }
    }
    public class ObjectType
    {
        public long ObjectId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int VideoSourceId { get; set; }
        public string HighLevelClassification { get; set; }
        public string Color { get; set; }
        public double Speed { get; set; }
        public double Dwell { get; set; }
        public double Size { get; set; }
        public double Direction { get; set; }
        public ExtendedMetadata ExtendedMetadata { get; set; }
    }
    /// <summary>
    /// The serializer sets only keys present in the payload, so either array may be left null and
    /// must be checked before iterating.
    /// </summary>
    public class ExtendedMetadata
    {
        public ObjectAttribute[] ObjectAttributes { get; set; }
        public ObjectClasses ObjectClasses { get; set; }
    }
    public class ObjectAttribute
    {
        public string Key { get; set; }
        /// <summary>
        /// Each attribute key maps to an array of key/score pairs rather than to a single value.
        /// </summary>
        public ObjectAttributeValue[] Value { get; set; }
    }
    public class ObjectAttributeValue
    {
        public string Key { get; set; }
        public double Value { get; set; }
    }
    public class ObjectClasses
    {
        public DetailedClass[] DetailedClasses { get; set; }
    }
    public class DetailedClass
    {
        public int Key { get; set; }
        public double Value { get; set; }
    }
}
