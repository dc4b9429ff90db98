using System.IO;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// One piece of code writes and reads a structure: each Serialize call either writes the value or
    /// reads it into the reference, and returns true when reading.
    /// </summary>
    public abstract class Serializer
    {
        public abstract bool IsReading { get; }
        public abstract bool Serialize(ref int value);
        public abstract bool Serialize(ref bool value);
        /// <summary>
        /// Null strings are kept: a flag written before the text says whether there is one.
        /// </summary>
        public abstract bool Serialize(ref string value);
    }

    public class SerialReader : Serializer
    {
        BinaryReader reader;

        public SerialReader(BinaryReader reader)
        {
            this.reader = reader;
        }

        public override bool IsReading { get { return true; } }

        public override bool Serialize(ref int value)
        {
            value = reader.ReadInt32();
            return true;
        }

        public override bool Serialize(ref bool value)
        {
            value = reader.ReadBoolean();
            return true;
        }

        public override bool Serialize(ref string value)
        {
            value = reader.ReadBoolean() ? reader.ReadString() : null;
            return true;
        }
    }

    public class SerialWriter : Serializer
    {
        BinaryWriter writer;

        public SerialWriter(BinaryWriter writer)
        {
            this.writer = writer;
        }

        public override bool IsReading { get { return false; } }

        public override bool Serialize(ref int value)
        {
            writer.Write(value);
            return false;
        }

        public override bool Serialize(ref bool value)
        {
            writer.Write(value);
            return false;
        }

        public override bool Serialize(ref string value)
        {
            writer.Write(value != null);
            if (value != null)
                writer.Write(value);
            return false;
        }
    }
}
