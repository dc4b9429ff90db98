using System;
using System.IO;
using System.Xml.Serialization;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Loads "Content\\name.xml" into a C through one serializer shared per type.
    /// </summary>
    public static class XmlFactory<C> where C : class
    {
        static XmlSerializer ser = new XmlSerializer(typeof(C));

        public static C Create(string name)
        {
            C temp = null;
            try
            {
                TextReader tr = new StreamReader(TitleContainer.OpenStream("Content\\" + name + ".xml"));

                temp = (C)ser.Deserialize(tr);
            }
            catch (Exception exc)
            {
                // Rethrows the inner exception, which is where the serializer puts the real cause.
                throw exc.InnerException;
            }

            return temp;
        }
    }
}
