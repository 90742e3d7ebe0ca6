/*
 * Shapes for a list of review sources. SourceCollection maps the hyphenated "Review-Sources" JSON
 * key onto its list through JsonPropertyAttribute, which CustomJsonConverter reads because
 * SourceCollection is its supported type.
 */
using System;
using System.Collections.Generic;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class SourceCollection
    {
        [JsonProperty("Review-Sources")]
        public List<Source> Review_Sources { get; set; }
    }
    public class Source
    {
        public int ID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int VideoSourceId { get; set; }
        public string Status { get; set; }
        public double ProcessingProgress { get; set; }
        public double FetchingProgress { get; set; }

        /// <summary>
        /// Two sources are equal when their IDs match, and GetHashCode uses the same key.
        /// </summary>
        public override bool Equals(object obj)
        {
            var source = obj as Source;
            return source != null &&
                   ID.Equals(source.ID);
        }
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
        /// <summary>
        /// Returns only Status, so a source with a null Status prints as empty.
        /// </summary>
        public override string ToString()
        {
            return Status;
        }
    }
}
