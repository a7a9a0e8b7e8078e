// Stand-in for the host game's run and level flow (global namespace): the run manager, round
// director, level generator, extraction point, enemies, level points and the chat command type.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The run, round, level and enemy managers store themselves in a static instance on Awake, and the
/// run, round and level methods here only set the state fields they touch; ResetProgress also
/// zeroes the run currency that SemiFunc keeps. The extraction point's haul methods take objects
/// off RoundDirector.instance's dollarHaulList and destroy them, the first one or all.
/// </summary>
public class RunManager : MonoBehaviour
{
    public enum LevelType
    {
        MainMenu,
        Level,
        Shop
    }

    public static RunManager instance;

    public int levelsCompleted;
    public LevelType levelCurrent = LevelType.MainMenu;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(LevelType next)
    {
        levelCurrent = next;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress()
    {
        levelsCompleted = 0;
        SemiFunc.StatSetRunCurrency(0);
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public List<GameObject> dollarHaulList = new List<GameObject>();
    public bool roundStarted;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRoundLogic()
    {
        roundStarted = true;
    }
}

/// <summary>
/// Made anew for every level; its Start builds the level.
/// </summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Generated = true;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Extracting,
        Complete,
        TaxReturn
    }

    public State currentState = State.Idle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState)
    {
        currentState = newState;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        List<GameObject> haul = RoundDirector.instance.dollarHaulList;
        if (haul.Count == 0) return;
        GameObject first = haul[0];
        haul.RemoveAt(0);
        Destroy(first);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        List<GameObject> haul = RoundDirector.instance.dollarHaulList;
        foreach (GameObject obj in haul.ToArray()) Destroy(obj);
        haul.Clear();
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned = true;
    public Enemy Enemy;

    private void Awake() => Enemy = GetComponent<Enemy>();
}

public class Enemy : MonoBehaviour
{
    public bool HasNavMeshAgent;
    public EnemyNavMeshAgent NavMeshAgent;

    /// <summary>
    /// Time left frozen, and the last point the enemy was sent to investigate.
    /// </summary>
    public float freezeTimer;
    public Vector3? investigatePoint;

    private void Awake()
    {
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        HasNavMeshAgent = NavMeshAgent != null;
    }

    private void Update() => freezeTimer = Mathf.Max(0f, freezeTimer - Time.deltaTime);

    public void Freeze(float time) => freezeTimer = Mathf.Max(freezeTimer, time);
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 5f;
    public float DefaultAcceleration = 10f;

    /// <summary>
    /// Active speed and acceleration overrides with the time they have left.
    /// </summary>
    public readonly TimedOverrides overrides = new TimedOverrides();

    private void Update() => overrides.Tick(Time.deltaTime);

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrides.Set("speed", speed, time);
        overrides.Set("acceleration", acceleration, time);
    }
}

public class LevelPoint : MonoBehaviour
{
}

public class DebugCommandHandler
{
    public sealed class ChatCommand
    {
        public ChatCommand(string name, string description, Action<bool, string[]> execute,
            Func<bool, string, string[], List<string>> suggest, Func<bool> isEnabled, bool debugOnly)
        {
            Name = name;
            Description = description;
            Execute = execute;
            Suggest = suggest;
            IsEnabled = isEnabled;
            DebugOnly = debugOnly;
        }

        public string Name { get; }
        public string Description { get; }
        public Action<bool, string[]> Execute { get; }
        public Func<bool, string, string[], List<string>> Suggest { get; }
        public Func<bool> IsEnabled { get; }
        public bool DebugOnly { get; }
    }
}
