/*
 * A plain pair of settable key and value strings.
 */
namespace SL.Model.Custom
{
    public class ServerPath
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
