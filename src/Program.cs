using System.Diagnostics;
using System.Threading;
using UnityEngine;

// The start: builds the scene that the scripts expect and runs the engine stand-in's frames.
public static class Program
{
    public static void Main()
    {
        BuildScene();
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            Thread.Sleep(20);
            float deltaTime = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            Engine.RunFrame(deltaTime);
        }
    }

    // The agent at the origin facing +z, on layer 8, which Sensor's ray leaves out, with all three
    // scripts; four walls close it in, their faces 10 units away.
    public static GameObject BuildScene()
    {
        GameObject agent = new GameObject { tag = "agent", layer = 8 };
        agent.AddComponent<Movement>();
        agent.AddComponent<Sensor>();
        agent.AddComponent<Server>();
        Wall(new Vector3(0, 0, 10.5f), new Vector3(22, 2, 1));
        Wall(new Vector3(0, 0, -10.5f), new Vector3(22, 2, 1));
        Wall(new Vector3(10.5f, 0, 0), new Vector3(1, 2, 22));
        Wall(new Vector3(-10.5f, 0, 0), new Vector3(1, 2, 22));
        return agent;
    }

    private static void Wall(Vector3 position, Vector3 scale)
    {
        GameObject wall = new GameObject();
        wall.transform.position = position;
        wall.transform.localScale = scale;
    }
}
