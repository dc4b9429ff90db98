using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace Portal_2D.Cameras
{
    /// <summary>
    /// Defines a fully custom camera, that may or may not follow
    /// a in-game object, path, cutscene or whatever.
    /// 
    /// This is where you would add features like the camera jitter.
    /// </summary>
    public class CamWorld : Camera
    {
        public override Matrix GetDesiredCamera()
        {
            // Builds a world matrix from the position and the Forward and Up vectors.
            return Matrix.CreateWorld(Translation, Forward, Up);
        }
        /// <summary>
        /// Vector3 fields are skipped by the serializer and stored through the string attributes
        /// below.
        /// </summary>
        [XmlIgnore]
        public Vector3 Translation = Vector3.Zero;
        [XmlIgnore]
        public Vector3 Forward = Vector3.Forward, Up = Vector3.Up;

        // XML
        [XmlAttribute("translation")] public string xml_TranslationS
        {
            get { return Vector3Extension.ToString(Translation); }
            set { Translation = Vector3Extension.Parse(value); }
        }
        [XmlAttribute("forward")] public string xml_ForwardS
        {
            get { return Vector3Extension.ToString(Forward); }
            set { Forward = Vector3Extension.Parse(value); }
        }
        [XmlAttribute("up")] public string xml_UpS
        {
            get { return Vector3Extension.ToString(Up); }
            set { Up = Vector3Extension.Parse(value); }
        }
    }
}
