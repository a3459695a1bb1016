// Stand-in for the game's world parts: island scenery, the island distance tracker, the floating origin, the rain
// and the sun's clock.
using System.Collections.Generic;
using UnityEngine;

// On an island's scenery root.
public class IslandSceneryScene : MonoBehaviour
{
    public int parentIslandIndex;
}

// One island the tracker watches.
public class TrackedIsland
{
    public Transform island;
    public float currentDistance = float.MaxValue;
    public float islandLoadDistance = 1000f;
}

// How far the player is from each island, kept up every frame.
public class IslandDistanceTracker : MonoBehaviour
{
    public static IslandDistanceTracker instance;

    public List<TrackedIsland> islands = new List<TrackedIsland>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }
        foreach (TrackedIsland i in islands)
        {
            if (i != null)
            {
                i.currentDistance = i.island != null ? Vector3.Distance(i.island.position, cam.transform.position) : float.MaxValue;
            }
        }
    }
}

// Parents the world's loose items, so they move with the world when it is shifted.
public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;

    private void Awake()
    {
        instance = this;
    }
}

public class Rain : MonoBehaviour
{
    public ParticleSystem[] rains;
}

// The game's clock. globalTime and localTime are hours of the day; one real second is timescale hours.
public class Sun : MonoBehaviour
{
    public static Sun sun;

    // One game hour a real minute.
    public float timescale = 1f / 60f;
    public float initialTimescale = 1f / 60f;
    public float globalTime = 10f;
    public float localTime = 10f;

    private void Awake()
    {
        sun = this;
    }

    private void Update()
    {
        globalTime += Time.deltaTime * timescale;
        while (globalTime >= 24f)
        {
            globalTime -= 24f;
            GameState.day++;
        }
        localTime = globalTime;
    }

    internal static bool IsNight()
    {
        return sun != null && (sun.localTime < 6f || sun.localTime > 20f);
    }
}
