// Stand-in for the Unity player, which cannot be had here: it runs a scene's components as Unity does.
// Awake once; then each frame the continuations that async code posted to the main thread, then each
// Update; OnDestroy at the end. While it calls the components it is their SynchronizationContext, so
// code after an await comes back to the frame loop. An exception is logged and the loop goes on.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Runner : SynchronizationContext
    {
        readonly MonoBehaviour[] components;
        readonly Queue<(SendOrPostCallback callback, object state)> posted = new Queue<(SendOrPostCallback, object)>();

        public Runner(params MonoBehaviour[] components)
        {
            this.components = components;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (posted)
            {
                posted.Enqueue((d, state));
            }
        }

        /// <summary>
        /// Awake, frames until quit is cancelled (Ctrl+C), then OnDestroy.
        /// </summary>
        public void Run(CancellationToken quit)
        {
            Awake();
            while (!quit.IsCancellationRequested)
            {
                Frame();
                Thread.Sleep(1000 / Math.Max(Application.targetFrameRate, 1));
            }
            Destroy();
        }

        public void Awake()
        {
            Call("Awake");
        }

        public void Frame()
        {
            int count;
            lock (posted)
            {
                count = posted.Count;
            }
            for (; count > 0; count--)
            {
                (SendOrPostCallback callback, object state) continuation;
                lock (posted)
                {
                    continuation = posted.Dequeue();
                }
                Invoke(() => continuation.callback(continuation.state));
            }
            Call("Update");
        }

        public void Destroy()
        {
            Call("OnDestroy");
        }

        void Call(string message)
        {
            foreach (MonoBehaviour component in components)
            {
                MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null)
                    Invoke(() => method.Invoke(component, null));
            }
        }

        /// <summary>
        /// Runs the action with this runner as the thread's SynchronizationContext, and logs its exception.
        /// </summary>
        void Invoke(Action action)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(this);
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e is TargetInvocationException ? e.InnerException : e);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
