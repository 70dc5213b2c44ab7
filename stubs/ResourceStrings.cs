// Stand-in for the plug-in's hidden string table: the real table is encoded and stays hidden, so each
// string reads as a placeholder that names its id.
namespace Embedded
{
    internal static class ResourceStrings
    {
        public static string ReadString(int id)
        {
            return "#" + id;
        }
    }
}
