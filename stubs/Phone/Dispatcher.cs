// Stand-in for the phone platform: the one UI thread queue. BeginInvoke queues; the phone
// host (and the tests) run the queue until it is empty.
using System.Collections.Generic;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();

        public void BeginInvoke(Action a)
        {
            lock (queue) queue.Enqueue(a);
        }

        // Runs queued work, and the work it queues, until nothing is left; returns how many ran.
        public int Run(int max = 100000)
        {
            int ran = 0;
            while (ran < max)
            {
                Action next;
                lock (queue)
                {
                    if (queue.Count == 0) break;
                    next = queue.Dequeue();
                }
                next();
                ran++;
            }
            return ran;
        }

        public void Clear()
        {
            lock (queue) queue.Clear();
        }
    }
}

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
    }
}
