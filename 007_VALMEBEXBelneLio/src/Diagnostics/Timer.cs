/*
 * Base for diagnostics timers: it starts a stopwatch on construction, and Destroy stops it and
 * removes the timer from the Timers registry.
 */
namespace VALMEBEX.BelneLio.Diagnostics
{
    public abstract class Timer
    {
        public string Tag { get; private set; }

        protected ManagedStopwatch Watch { get; private set; }


        public abstract bool HasData { get; }

        internal Timer(string tag)
        {
            Tag = tag;
            Watch = new ManagedStopwatch();
            Watch.Start();
        }

        public void Destroy()
        {
            Watch.Stop();
            Timers.RemoveTimer(this);
        }

        public abstract string GetStats();
    }
}
