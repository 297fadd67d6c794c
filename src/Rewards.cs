using System;
using System.Collections;
using System.Collections.Generic;
using com.torvinex.pangolin.config;
using UnityEngine;

public class Reward
{
}

public class CurrencyReward : Reward
{
    public Resource Currency;
}

public static class RewardUtil
{
    /// <summary>
    /// Each level past the first adds the config's RewardLevelScalingPercent of the base amount.
    /// </summary>
    public static int GetModifiedRewardAmount(CurrencyReward reward, int playerLevel)
    {
        var scaling = GameConfigHandler.Instance.GlobalConfig.RewardLevelScalingPercent * Math.Max(0, playerLevel - 1);
        return reward.Currency.amount * (100 + scaling) / 100;
    }
}

/// <summary>
/// Holds the visual shown for a reward; CloneInner makes a copy of it to animate.
/// </summary>
public class RewardProxy : MonoBehaviour
{
    public GameObject Inner;

    public GameObject CloneInner(Reward reward)
    {
        return this.Inner ? Instantiate(this.Inner) : null;
    }
}

/// <summary>
/// Destroys a particle object: after its lifetime, or after a short fade once Stop is called.
/// </summary>
public class AutoKillParticles : MonoBehaviour
{
    public float Lifetime = 2f;
    public float FadeTime = 0.5f;

    private float killTime;

    private void Awake()
    {
        this.killTime = Time.time + this.Lifetime;
    }

    public void Stop()
    {
        this.killTime = Time.time + this.FadeTime;
    }

    private void Update()
    {
        if (Time.time >= this.killTime)
        {
            Destroy(this.gameObject);
        }
    }
}

public interface IPangolinCoroutineRunner
{
    Coroutine StartProfiledCoroutine(string name, IEnumerator routine);
}

public class PangolinCoroutineRunner : MonoBehaviour, IPangolinCoroutineRunner
{
    public Coroutine StartProfiledCoroutine(string name, IEnumerator routine)
    {
        return this.StartCoroutine(routine);
    }
}

/// <summary>
/// Runs queued routines one after another on a runner. Routines queued before Activate wait for it.
/// </summary>
public class SequenceRunner
{
    private readonly Queue<Func<IEnumerator>> queue = new Queue<Func<IEnumerator>>();
    private MonoBehaviour runner;
    private bool running;

    /// <summary>
    /// Call when the runner is enabled again: a sequence cut off by its disabling starts over.
    /// </summary>
    public void Activate(MonoBehaviour runner)
    {
        this.runner = runner;
        this.running = false;
        this.Pump();
    }

    public void QueueAppend<T1, T2, T3, T4>(Func<T1, T2, T3, T4, IEnumerator> routine, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
    {
        this.queue.Enqueue(() => routine(arg1, arg2, arg3, arg4));
        this.Pump();
    }

    private void Pump()
    {
        if (!this.running && this.runner && this.runner.isActiveAndEnabled && this.queue.Count > 0)
        {
            this.running = true;
            this.runner.StartCoroutine(this.Run());
        }
    }

    private IEnumerator Run()
    {
        while (this.queue.Count > 0)
        {
            yield return this.queue.Dequeue()();
        }
        this.running = false;
    }
}
