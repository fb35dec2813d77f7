public class Message
{
   /// <summary>
   /// Lowercase name matches the JSON key, since deserialisation is case-sensitive by default.
   /// </summary>
   public string url { get; set; } // Message containing the URL
}
