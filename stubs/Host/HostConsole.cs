// Stand-in for the host: its dialogs and prompts are console ones. A dialog prints its text and
// reads the answer as a line from standard input; null means the input has ended (cancel).
using System;

namespace Autodesk
{
    internal static class HostConsole
    {
        public static string Ask(string text)
        {
            Console.WriteLine(text);
            return Console.ReadLine();
        }
    }
}
