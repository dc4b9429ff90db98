// Stand-ins for the phone's marketplace task and its signed-in user's anonymous id.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications,
        Music
    }

    public class MarketplaceSearchTask
    {
        public MarketplaceContentType ContentType { get; set; }
        public string SearchTerms { get; set; }

        public void Show()
        {
            Console.WriteLine("There is no marketplace on this machine to search for \"" + SearchTerms + "\".");
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class UserExtendedProperties
    {
        /// <summary>
        /// "ANID" answers an anonymous id, "A=" and 32 hex digits, the same for this user on this machine.
        /// </summary>
        public static object GetValue(string propertyName)
        {
            if (propertyName != "ANID") return null;
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(Environment.UserName + "@" + Environment.MachineName));
            return "A=" + Convert.ToHexString(hash);
        }
    }
}
