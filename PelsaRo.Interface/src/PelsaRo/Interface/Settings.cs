/*
 * Wraps a string-to-string dictionary behind IDictionary and raises Updated after each write call,
 * so listeners learn of changes. Reads pass straight to the wrapped dictionary. Writes change it
 * first and then fire the event, so an Add that throws, such as on a duplicate key, fires nothing.
 */
namespace PelsaRo.Interface;

/// <summary>
/// This is passed to and returned from the loader to save and load settings
/// </summary>
/// <param name="dictionary">Key value pairs. Everything is a string, because that's all that's ultimately supported by the back end storage</param>
public class Settings(Dictionary<string, string> dictionary) : IDictionary<string, string>
{
    public event EventHandler? Updated;
    void Invoke() => Updated?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Holds the very dictionary passed in, and is public, so edits made through it skip Updated.
    /// </summary>
    public readonly IDictionary<string, string> Dictionary = dictionary;
    /// <summary>
    /// Starts from a new empty dictionary.
    /// </summary>
    public Settings() : this([]) { }

    public ICollection<string> Keys => Dictionary.Keys;
    public ICollection<string> Values => Dictionary.Values;
    public int Count => Dictionary.Count;
    public bool IsReadOnly => Dictionary.IsReadOnly;
    /// <summary>
    /// A missing key reads as null rather than throwing; setting adds or overwrites, then fires
    /// Updated.
    /// </summary>
    public string? this[string key] { get => Dictionary.ContainsKey(key) ? Dictionary[key] : null; set { Dictionary[key] = value!; Invoke(); } }

    public void Add(string key, string value) { Dictionary.Add(key, value); Invoke(); }
    public bool ContainsKey(string key) => Dictionary.ContainsKey(key);
    /// <summary>
    /// Fires Updated even when the key was absent and nothing was removed.
    /// </summary>
    public bool Remove(string key) { var remove = Dictionary.Remove(key); Invoke(); return remove; }
    public void Add(KeyValuePair<string, string> item) { Dictionary.Add(item); Invoke(); }
    public void Clear() { Dictionary.Clear(); Invoke(); }
    public bool Remove(KeyValuePair<string, string> item) { var remove = Dictionary.Remove(item); Invoke(); return remove; }
    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out string value) => Dictionary.TryGetValue(key, out value);
    public bool Contains(KeyValuePair<string, string> item) => Dictionary.Contains(item);
    public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex) => Dictionary.CopyTo(array, arrayIndex);
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => Dictionary.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => ((System.Collections.IEnumerable)Dictionary).GetEnumerator();
}
