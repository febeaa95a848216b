/*
 * Times an operation and signals it in the IDE. Start begins timing and calls
 * SqlPackage.FindAnimation with true, and Stop halts timing and calls it with false. Elapsed
 * formats the measured time.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Shell;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using Core.Dates;

namespace TSqlCop.Ssms {

    public class AnimatedStopwatch {

        private Stopwatch stopwatch;

        public AnimatedStopwatch() => stopwatch = new Stopwatch();
        public void Start()
        {

            stopwatch.Start();
            SqlPackage.FindAnimation(true);

        }

        public void Stop()
        {

            stopwatch.Stop();
            SqlPackage.FindAnimation(false);

        }
        public string Elapsed => stopwatch.Elapsed.ToLongString(true);

    }


}
