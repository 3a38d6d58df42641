/*
 * Builds one device model definition from the current element of an XPath iterator by copying its
 * modelId, vid, pid and version attributes. A missing attribute reads as an empty string, and a
 * missing or unreadable version reads as 0.0.
 */
using System;
using System.Xml.XPath;

namespace com.talnelin.MotorBuddy.Model
{
    public class BuddyModelDef
    {
        // nodes is positioned on a buddyModelDef element.
        public BuddyModelDef(XPathNodeIterator nodes)
        {
            ModelId = nodes.Current.GetAttribute("modelId", "");
            VendorId = nodes.Current.GetAttribute("vid", "");
            ProductId = nodes.Current.GetAttribute("pid", "");
            Version = new BuddyVersion(nodes.Current.GetAttribute("version", ""));
        }

        public string ModelId { get; private set; }

        public string VendorId { get; private set; }

        public string ProductId { get; private set; }

        public BuddyVersion Version { get; private set; }
    }
}
