using System;
using System.IO;

// Plays the steps in the file named on the command line, or else from standard input, one a line.
Host.Start();
Host.Run(args.Length > 0 ? File.ReadLines(args[0]) : ReadAll(Console.In));

static System.Collections.Generic.IEnumerable<string> ReadAll(TextReader reader)
{
    for (string line; (line = reader.ReadLine()) != null;) yield return line;
}
