/*
 * Pairs a numeric identifier with a string key; marked serializable.
 */
namespace GlobalStuff.ComBasic
{
    [System.Serializable]
    public class Token
    {
        public uint Id { get; set; }
        public string Key { get; set; }
    }
}
