/*
 * Holds one file's name, text and Mine flag, matching CheckPacket.File's fields.
 */
namespace UIScriptingForEWP.Net
{
    internal sealed class RemoteFile
    {
        public string Name;
        public string Text;
        public bool Mine;
    }
}
