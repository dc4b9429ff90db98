using System;
using System.IO;
using System.Runtime.ExceptionServices;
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
                using (TextReader tr = new StreamReader(TitleContainer.OpenStream("Content\\" + name + ".xml")))
                    temp = (C)ser.Deserialize(tr);
            }
            catch (Exception exc) when (exc.InnerException != null)
            {
                // Rethrows the inner exception, which is where the serializer puts the real cause;
                // any other failure, such as a missing file, passes on as it is.
                ExceptionDispatchInfo.Capture(exc.InnerException).Throw();
            }

            return temp;
        }
    }
}
