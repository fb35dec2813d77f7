public class Message
{
   /// <summary>
   /// Lowercase name matches the JSON key, since deserialisation is case-sensitive by default.
   /// </summary>
   public string url { get; set; } // Message containing the URL
#pragma warning restore CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider adding the 'required' modifier or declaring as nullable.
}
