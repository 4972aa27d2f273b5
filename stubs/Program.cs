// Stand-in for the Xamarin.Forms platform on a phone: starts the real app on the text host, relays
// typed lines to it and runs its timers on this, the main thread, by the real clock.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using CarrotHost;

var host = new TextHost("carrot-save.json", Console.Out);
host.Start();
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        lines.Add(line);
    }
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
Stopwatch clock = Stopwatch.StartNew();
while (!lines.IsCompleted)
{
    host.Advance(clock.Elapsed - host.Now);
    if (lines.TryTake(out string line, 100))
    {
        host.Type(line.Trim());
    }
}
host.Sleep();
