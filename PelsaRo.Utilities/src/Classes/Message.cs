/*
 * Wraps a payload of any type with an id and a timestamp; ToString serialises the whole message to
 * JSON.
 */
using System;
using Newtonsoft.Json;

namespace PelsaRo.Utilities.Classes
{
    public class Message<T>
    {
        public Guid ID { get; set; }

        public T Payload  { get; set; }

        public DateTime Timestamp { get; set; }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
