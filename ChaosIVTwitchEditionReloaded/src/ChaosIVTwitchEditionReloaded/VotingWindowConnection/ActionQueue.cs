using GTA;
using System;
using System.Collections.Concurrent;

namespace ChaosIVTwitchEditionReloaded.VotingWindowConnection
{
    /// <summary>Actions added from any thread and run on the script's thread by ExecuteAll.</summary>
    public class ActionQueue
    {
        private readonly string name;
        private readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();

        public ActionQueue(string name)
        {
            this.name = name;
        }

        public void Add(Action action)
        {
            actions.Enqueue(action);
        }

        /// <summary>
        /// Runs each action queued so far once; one that throws is logged and the rest still run.
        /// Actions added meanwhile wait for the next call.
        /// </summary>
        public void ExecuteAll()
        {
            for (int count = actions.Count; count > 0 && actions.TryDequeue(out Action action); count--)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Game.Console.Print($"ChaosIV - {name}: error in queued action. Details: {e}");
                }
            }
        }
    }
}
