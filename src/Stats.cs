using System;
using UnityEngine;

/// <summary>
/// Concrete non-generic subclass so Unity can serialize the generic dictionary on an asset.
/// </summary>
[Serializable]
public class StatFloatDictionary : SerializableDictionary<Stat, float> { }

[CreateAssetMenu(menuName = "Entity Stats")]
public class Stats : ScriptableObject
{
    public StatFloatDictionary stats = new StatFloatDictionary();

    // getter function that logs an error when the stat
    // does not exist
    public float GetStat(Stat stat)
    {
        // A missing stat logs an error and returns 0 instead of throwing, so callers always get a
        // number.
        if (stats.TryGetValue(stat, out float value))
        {
            return value;
        }
        Debug.LogError($"No stat value found for {stat} on {this}");
        return default;
    }
}
