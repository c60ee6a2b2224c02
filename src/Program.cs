/*
 * Runs the NMS context as a console program. It initializes and starts the context, then reads
 * commands line by line until "exit" or the end of input, and stops the context on either way out.
 */
using System;

namespace DRAVEVIA.CIU.NmsContexts
{
    /// <summary>
    /// Starts the NMS context and obeys typed commands until exit or the end of input.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var context = new NmsContext();
            context.Initialize();
            context.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits on spaces only; the second word, if any, is the name argument, and any
                // further words are ignored.
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // Commands are matched case-sensitively, here and in the switch below.
                if (words[0] == "exit") break;

                // A command given without a name gets an empty string, not null.
                var name = words.Length > 1 ? words[1] : string.Empty;
                try
                {
                    switch (words[0])
                    {
                        case "dumpsys": Console.WriteLine(context.Dumpsys()); break;
                        case "startchannel": context.StartChannel(name); break;
                        case "stopchannel": context.StopChannel(name); break;
                        case "loggertest": Console.WriteLine(context.LoggerTest(name)); break;
                        default: Console.WriteLine($"Unknown command of {words[0]}: dumpsys, startchannel NAME, stopchannel NAME, loggertest NAME, exit."); break;
                    }
                }
                catch (Exception ex)
                {
                    // A failing command prints only its message, and the loop reads the next line.
                    Console.WriteLine(ex.Message);
                }
            }

            context.Stop();
        }
    }
}
