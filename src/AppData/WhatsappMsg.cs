/*
 * A plain data record for one message, holding numeric ids, flags and status codes, a boolean for
 * whether the message was sent by the device owner, two long timestamps, and sender, recipient,
 * name, stanza and text as strings; it has no methods, so nothing checks that parentmsgid or docid
 * point to existing rows.
 */
namespace ZALRELIN.Device.AppTransfer.AppData
{
    using System.Reflection;

    internal class WhatsappMsg
    {
        [Obfuscation]
        public int msgid;
        [Obfuscation]
        public int docid;
        [Obfuscation]
        public int flag;
        [Obfuscation]
        public int grouptype;
        [Obfuscation]
        public bool isfromme;
        [Obfuscation]
        public int msgstatus;
        [Obfuscation]
        public int msgtype;
        [Obfuscation]
        public int sort;
        [Obfuscation]
        public int parentmsgid;
        [Obfuscation]
        public long msgtime;
        [Obfuscation]
        public long sendtime;
        [Obfuscation]
        public string fromJID;
        [Obfuscation]
        public string msgname;
        [Obfuscation]
        public string stanzaid;
        [Obfuscation]
        public string text;
        [Obfuscation]
        public string toJID;
    }
}
