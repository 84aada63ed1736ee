/*
 * The end-of-match clock: once a second it reports the time left until a deadline as "hh:mm:ss",
 * and when the deadline is reached it calls the time-out once. StopCount cancels both.
 */
using System;
using System.Collections;
using UnityEngine;

public class CountDownClock : MonoBehaviour
{
    private Coroutine counting;

    public static CountDownClock CreateClockInstance()
    {
        return new GameObject("CountDownClock").AddComponent<CountDownClock>();
    }

    public void StartCountDown(DateTime endTime, Action<string> tick, Action timeOut)
    {
        StopCount();
        counting = StartCoroutine(ICount(endTime, tick, timeOut));
    }

    public void StopCount()
    {
        if (counting != null)
        {
            StopCoroutine(counting);
            counting = null;
        }
    }

    private IEnumerator ICount(DateTime endTime, Action<string> tick, Action timeOut)
    {
        double left = SecondsLeft(endTime);
        while (left > 0)
        {
            if (tick != null) tick(TimeSpan.FromSeconds(left).ToString(@"hh\:mm\:ss"));
            yield return new WaitForSeconds(1);
            left = SecondsLeft(endTime);
        }
        counting = null;
        if (timeOut != null) timeOut();
    }

    /// <summary>Whole seconds to the deadline, rounded so that a frame's lateness adds no tick.</summary>
    private static double SecondsLeft(DateTime endTime)
    {
        return Math.Round((endTime - AsynDateTime.Instance.now).TotalSeconds);
    }
}
