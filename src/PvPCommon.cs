/*
 * Small shared pieces: the two singletons, the log helper, the clock that follows the engine time,
 * the match constants and the game-wide player record.
 */
using System;
using UnityEngine;

/// <summary>
/// A plain lazy singleton for classes that are not engine components.
/// </summary>
public class TSingleton<T> where T : class, new()
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (instance == null) instance = new T();
            return instance;
        }
    }
}

/// <summary>
/// Finds the live component of type T, or creates a GameObject holding one.
/// </summary>
public class PvPSington<T> where T : MonoBehaviour, new()
{
    public static T Instance
    {
        get
        {
            T instance = MonoBehaviour.FindObjectOfType<T>();
            if (instance == null) instance = new GameObject(typeof(T).Name).AddComponent<T>();
            return instance;
        }
    }
}

public static class BPDebug
{
    public static void LogMessage(string message, bool warning = false)
    {
        if (warning) Debug.LogWarning(message);
        else Debug.Log(message);
    }
}

/// <summary>
/// The wall time taken once, then advanced by the engine clock, so deadlines follow the engine's
/// time rather than the device's.
/// </summary>
public class AsynDateTime : TSingleton<AsynDateTime>
{
    private readonly DateTime startTime = DateTime.Now;
    private readonly float startClock = Time.realtimeSinceStartup;

    public DateTime now
    {
        get { return startTime.AddSeconds(Time.realtimeSinceStartup - startClock); }
    }
}

public static class PvPConstant
{
    /// <summary>Minutes from StartGame until the match clock decides the match.</summary>
    public const int END_MATCH_TIME_TIMEOUT = 5;
}

namespace GameBase
{
    public class PvPGameManager
    {
        public static PvPPlayerData playerData = new PvPPlayerData();
    }
}
