// The game's start, what the Unity player does with the scene: `dotnet run -- 20` plays 20 seconds, Enter quits.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

Scene.Build();
double seconds = args.Length > 0 ? double.Parse(args[0]) : double.MaxValue;
// Console.ReadLine runs on the thread pool so the loop never blocks on it; only a typed line ends
// the run, because a null result from closed input does not.
Task<string> enter = Task.Run(Console.ReadLine);
Stopwatch clock = Stopwatch.StartNew();
int printed = 0;
while (clock.Elapsed.TotalSeconds < seconds && !(enter.IsCompleted && enter.Result != null))
{
    // Each Engine.Frame adds a fixed 0.02 s to Time.time, so this catches simulated time up to the
    // wall clock: after 0.1 s of waiting, five frames run.
    while (Time.time < clock.Elapsed.TotalSeconds)
    {
        Engine.Frame();
    }
    if (Time.time >= printed + 1)
    {
        ScenePlayer[] players = UnityEngine.Object.FindObjectsOfType<ScenePlayer>();
        Console.WriteLine($"{++printed}s: {players.Length} players");
        foreach (ScenePlayer player in players)
        {
            Vector3 p = player.transform.position;
            // The talk text is a private field of ScenePlayer, so it is read through reflection.
            string talk = player.GetState() == ScenePlayer.State.Talking ? " says \"" + Scene.Get<TextMesh>(player, "m_talkTextMesh").text + "\"" : "";
            Console.WriteLine($"  {player.GetName()}: {player.GetState()} at ({p.x:F0}, {p.y:F0}), level {player.GetLevel()}, score {player.GetInventoryScore()}{talk}");
        }
    }
    Thread.Sleep(10);
}
Engine.Quit();
