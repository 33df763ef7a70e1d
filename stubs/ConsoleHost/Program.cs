// Stand-in for the app's platform head: the console program that runs the app (see AppHost).
using System;
using ConsoleHost;

var host = new AppHost();
Console.WriteLine(host.Screen());
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    try
    {
        Console.WriteLine(host.Execute(line));
    }
    catch (AggregateException e)
    {
        Console.WriteLine(e.InnerException.Message);
    }
}
host.Sleep();
