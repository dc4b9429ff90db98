/*
 * Reads a named value from an XML element, preferring a child element's text over a same-named
 * attribute; a null element or no match gives null.
 */
using System.Xml.Linq;

namespace Portal_2D
{
    public static class XmlExtension
    {
        public static string ElementOrAttribute(this XElement el, string name)
        {
            if (el != null)
            {
                var element = el.Element(name);

                if (element != null)
                    return element.Value;

                var attribute = el.Attribute(name);

                if (attribute != null)
                    return attribute.Value;
            }

            return null;
        }
    }
}
