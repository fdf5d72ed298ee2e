// Stand-in for Prism.Common.ParametersBase (Prism.Core, not served here): the key/value store
// behind NavigationParameters and DialogParameters, filled with collection initializers.
using System.Collections;

namespace Prism.Common;

public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object?>>
{
	private readonly List<KeyValuePair<string, object?>> m_entries = new();

	public int Count => m_entries.Count;

	/// <summary>The value stored under the key, or null when there is none.</summary>
	public object? this[string key]
	{
		get
		{
			foreach (KeyValuePair<string, object?> entry in m_entries)
			{
				if (entry.Key == key)
					return entry.Value;
			}
			return null;
		}
	}

	public void Add(string key, object? value) => m_entries.Add(new KeyValuePair<string, object?>(key, value));

	public bool ContainsKey(string key) => m_entries.Exists(entry => entry.Key == key);

	/// <summary>The value stored under the key as T, or T's default when there is none of that type.</summary>
	public T GetValue<T>(string key) => this[key] is T value ? value : default!;

	public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => m_entries.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
