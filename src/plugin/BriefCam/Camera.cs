/*
 * Shapes for the camera list from the Cameras endpoint: the response wraps a list under Cameras,
 * and two cameras are equal by ID alone, the key the camera monitor compares on.
 */
using System.Collections.Generic;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class CameraCollection
    {
        public List<Camera> Cameras { get; set; }
    }
    public class Camera
    {
        public int ID { get; set; }
        public string ExternalID { get; set; }
        public string Name { get; set; }
        public string DirectoryName { get; set; }

        public override bool Equals(object obj)
        {
            var camera = obj as Camera;
            return camera != null &&
                   ID.Equals(camera.ID);
        }
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
        public override string ToString()
        {
            return $"ID = {ID}; ExternalID = {ExternalID}; Name = {Name}";
        }
    }
}
