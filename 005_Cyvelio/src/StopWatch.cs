/*
 * Wraps System.Diagnostics.Stopwatch with a name. startNew creates and starts one, pause and stop
 * both halt timing without clearing it, restart clears the time and runs again, and done stops the
 * watch only if it is running.
 */
using System.Diagnostics;

namespace Cyvelio
{
    public class StopWatch
    {
        private string name;
        private Stopwatch sw;

        public static StopWatch startNew(string name)
        {
            StopWatch sw = new StopWatch(name);
            sw.start();
            return sw;
        }

        public StopWatch(string name)
        {
            this.name = name;
            sw = new Stopwatch();
        }

        public void start()
        {
            sw.Start();
        }

        public void pause()
        {
            sw.Stop();
        }

        public void restart()
        {
            sw.Restart();
        }

        public void stop()
        {
            sw.Stop();
        }

        public void done()
        {
            if (sw.IsRunning)
            {
                sw.Stop();
            }
        }
    }
}
