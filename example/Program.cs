// The start: plays the scene's part. It creates the scene's four components and runs them
// with the Unity stand-in's runner until Ctrl+C, which quits through OnDestroy.
using System;
using System.Threading;
using UnityEngine;

CancellationTokenSource quit = new CancellationTokenSource();
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    quit.Cancel();
};

new Runner(new UsersDatabase(), new FeedbacksDatabase(), new LeaderboardsDatabase(), new Server()).Run(quit.Token);
