using System.Text;
using Claunia.PropertyList;

namespace ZALRELIN.Serialization
{
    public enum NSPropertyListFormat
    {
        Binary,
        Xml,
    }

    /// <summary>
    /// A property list dictionary (plist-cil) that writes itself in the given format.
    /// </summary>
    public class NSDictionary : Claunia.PropertyList.NSDictionary
    {
        public byte[] GetBytes(NSPropertyListFormat format)
        {
            if (format == NSPropertyListFormat.Binary)
            {
                return BinaryPropertyListWriter.WriteToArray(this);
            }
            return Encoding.UTF8.GetBytes(ToXmlPropertyList());
        }
    }

    public class NSArray : Claunia.PropertyList.NSArray
    {
    }
}
