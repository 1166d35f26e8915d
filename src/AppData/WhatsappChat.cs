/*
 * A plain data record for one chat, holding numeric ids, a chat type, a long modification time and
 * contact identifiers and name as strings, with no methods or checks.
 */
namespace ZALRELIN.Device.AppTransfer.AppData
{
    using System.Reflection;

    internal class WhatsappChat
    {
        [Obfuscation]
        public int chatid;
        [Obfuscation]
        public int flag;
        [Obfuscation]
        public ChatType chattype;
        [Obfuscation]
        public int groupid;
        [Obfuscation]
        public int lastmsgid;
        [Obfuscation]
        public long modifytime;
        [Obfuscation]
        public string contactuid;
        [Obfuscation]
        public string contactwhatsappid;
        [Obfuscation]
        public string chatname;
    }
}
