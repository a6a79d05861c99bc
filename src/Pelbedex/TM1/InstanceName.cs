namespace Pelbedex.TM1
{
    /// <summary>
    /// A reference "instance:name" (a cube) or "instance:dimension:hierarchy": Instance, Name and, for three parts, ID.
    /// Fewer than two parts, or an empty part, is invalid.
    /// </summary>
    public class InstanceName
    {
        public string Instance { get; private set; }
        public string Name { get; private set; }
        public string ID { get; private set; }
        public bool Has3Parts { get; private set; }
        public bool IsInvalid { get; private set; }

        public static InstanceName Split(string text)
        {
            string[] parts = (text ?? "").Split(':');
            var result = new InstanceName { Instance = parts[0], Name = parts.Length > 1 ? parts[1] : null, ID = parts.Length > 2 ? parts[2] : null, Has3Parts = parts.Length == 3 };
            result.IsInvalid = parts.Length < 2 || parts.Length > 3 || System.Array.Exists(parts, p => p.Length == 0);
            return result;
        }
    }
}
