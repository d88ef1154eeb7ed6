// Plays the part of the web page's script, which creates CydaRia through COM: it creates CydaRia
// with a log folder (the first argument, else ./log), prints each of its six events, and calls
// what each line of standard input names, by name and with its arguments, as a script does
// through IDispatch. A line "wait" waits for the next StopWait. At the end of its input it stops
// CydaRia.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using CalraVia.Common.CydaRia;

CydaRia cydaRia = new CydaRia(args.Length > 0 ? args[0] : "log");
ManualResetEventSlim stopWait = new ManualResetEventSlim();
cydaRia.StartWait += () => Console.WriteLine("StartWait");
cydaRia.StopWait += () =>
{
    Console.WriteLine("StopWait");
    stopWait.Set();
};
cydaRia.DeviceAdded += info => Console.WriteLine("DeviceAdded " + info);
cydaRia.DeviceRemoved += udn => Console.WriteLine("DeviceRemoved " + udn);
cydaRia.VarChanged += info => Console.WriteLine("VarChanged " + info);
cydaRia.VarDied += (udn, service) => Console.WriteLine("VarDied " + udn + " " + service);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    if (words[0] == "wait")
    {
        stopWait.Reset();
        stopWait.Wait(TimeSpan.FromMinutes(1));
        continue;
    }
    try
    {
        // A property is read without arguments and set with one; a method is called with its own
        object result;
        PropertyInfo property = typeof(CydaRia).GetProperty(words[0]);
        if (property != null && words.Length == 1)
        {
            result = property.GetValue(cydaRia);
        }
        else if (property != null)
        {
            property.SetValue(cydaRia, Convert.ChangeType(words[1], property.PropertyType));
            result = property.GetValue(cydaRia);
        }
        else
        {
            MethodInfo method = typeof(CydaRia).GetMethods().First(m => m.Name == words[0] && m.GetParameters().Length == words.Length - 1);
            result = method.Invoke(cydaRia, words.Skip(1).ToArray());
        }
        Console.WriteLine(words[0] + " -> " + result);
    }
    catch (Exception e)
    {
        Console.WriteLine(words[0] + ": " + (e.InnerException ?? e).Message);
    }
}
cydaRia.Stop();
