/*
 * Collects result rows, one dictionary per row, grouped by a string key, with updates and drains
 * serialized on one lock. The first update for a key stores the caller's list itself, and later
 * updates append into that same list. GetBufferValues hands over the current lists and empties the
 * buffer. HasBuffer reports whether any key is pending, and HasMultipleFilesResults whether more
 * than one is.
 */
using System.Collections.Generic;

namespace QuataLin.UI.Controls
{
  public class SafeResultsBuffer
  {
    private Dictionary<string, List<Dictionary<int, string>>> _data = new Dictionary<string, List<Dictionary<int, string>>>();
    private object _lock = new object();

    public void SafeBufferUpdate(string key, List<Dictionary<int, string>> value)
    {
      lock (_lock)
      {
        List<Dictionary<int, string>> local;
        if (_data.TryGetValue(key, out local))
        {
          local.AddRange(value);
        }
        else
        {
          _data.Add(key, value);
        }
      }
    }

    public Dictionary<string, List<Dictionary<int, string>>> GetBufferValues()
    {
      Dictionary<string, List<Dictionary<int, string>>> dictionary = new Dictionary<string, List<Dictionary<int, string>>>();
      lock (this._lock)
      {
        foreach (KeyValuePair<string, List<Dictionary<int, string>>> keyValuePair in this._data)
          dictionary.Add(keyValuePair.Key, keyValuePair.Value);
        this._data.Clear();
      }
      return dictionary;
    }

    public bool HasBuffer()
    {
      if (this._data.Count > 0)
        return true;
      return false;
    }

    public bool HasMultipleFilesResults()
    {
      if (this._data.Count > 1)
        return true;
      return false;
    }
  }
}
