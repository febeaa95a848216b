// The stand-in IDE's start: loads the add-in's package, then reads commands, one a line, from
// standard input and prints what the IDE shows.
using System;

namespace TSqlCop.Host
{
    public static class Program
    {
        public static int Main()
        {
            var ide = new Ide(line =>
            {
                lock (Console.Out)
                {
                    Console.WriteLine(line);
                }
            });
            ide.UiThread.Failed += exception => ide.Show("error: " + exception);
            var commands = new Commands(ide);
            ide.Load();
            ide.Show("package: " + ide.Package.GetType().FullName + " initialized");
            ide.WaitUntilIdle(commands.Quiet, commands.Timeout);

            // The end of the input closes the IDE as quit does.
            var line = "";
            while (line != "quit")
            {
                line = Console.ReadLine()?.Trim() ?? "quit";
                if (line != "" && !line.StartsWith("#"))
                {
                    ide.Show("> " + line);
                    commands.Execute(line);
                }
            }

            // Threads the add-in left running (its timers) do not keep the IDE open.
            Environment.Exit(0);
            return 0;
        }
    }
}
