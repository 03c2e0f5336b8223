using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hotkey bindings saved in PlayerPrefs: the keys a binding may take and how they are shown.
/// </summary>
public static class TranscriptionHotkeys
{
    /// <summary>Keys the rebind capture scans: function keys, letters and digits.</summary>
    public static readonly KeyCode[] BindableKeys = BuildBindableKeys();

    private static KeyCode[] BuildBindableKeys()
    {
        var keys = new List<KeyCode>();
        for (var key = KeyCode.F1; key <= KeyCode.F12; key++)
        {
            keys.Add(key);
        }

        for (var key = KeyCode.A; key <= KeyCode.Z; key++)
        {
            keys.Add(key);
        }

        for (var key = KeyCode.Alpha0; key <= KeyCode.Alpha9; key++)
        {
            keys.Add(key);
        }

        return keys.ToArray();
    }

    public static bool IsBindable(KeyCode key)
    {
        return System.Array.IndexOf(BindableKeys, key) >= 0;
    }

    /// <summary>The saved key, or the default when none was saved or it is no longer bindable.
    /// A binding saved as cleared (None) stays cleared.</summary>
    public static KeyCode Load(string prefKey, KeyCode defaultKey)
    {
        if (!PlayerPrefs.HasKey(prefKey))
        {
            return defaultKey;
        }

        var saved = (KeyCode)PlayerPrefs.GetInt(prefKey, (int)defaultKey);
        return saved == KeyCode.None || IsBindable(saved) ? saved : defaultKey;
    }

    public static void Save(string prefKey, KeyCode key)
    {
        PlayerPrefs.SetInt(prefKey, (int)key);
        PlayerPrefs.Save();
    }

    public static string DisplayName(KeyCode key)
    {
        if (key == KeyCode.None)
        {
            return "(none)";
        }

        return key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9
            ? (key - KeyCode.Alpha0).ToString()
            : key.ToString();
    }
}
