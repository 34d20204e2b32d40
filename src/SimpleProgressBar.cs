/*
 * Draws a 50-character text bar on one console line, redrawn in place via carriage return; the
 * instance form derives the percent from counts, the static form receives it.
 */
using System;

namespace SyneRa
{
    class SimpleProgressBar
    {
        public int Completed { get; set; }
        public int Total { get; set; }
        public int Percent => (int) ((float) Completed / Total * 100);

        public void LogCurrentProgress()
        {
            Console.Write($"\r{Percent}% [{new string('#', Percent / 2)}{new string('-', 50 - (Percent / 2))}]");
        }
        
        public static void LogProgress(int percent)
        {
            Console.Write($"\r{percent}% [{new string('#', percent / 2)}{new string('-', 50 - (percent / 2))}]");
        }
    }
}
