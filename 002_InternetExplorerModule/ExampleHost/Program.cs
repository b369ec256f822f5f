// Example host of InternetExplorerModule: does the browser's part and no more.
// It creates Main, subscribes to PluginEvents, calls Execute with each request
// (command-line arguments, else one request per line of stdin) and prints each event text.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace ExampleHost
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            AutoResetEvent answered = new AutoResetEvent(false);
            InternetExplorerModule.Main module = new InternetExplorerModule.Main();
            module.PluginEvents.PluginEvent += text => { Console.WriteLine(text); answered.Set(); };
            foreach (string request in args.Length > 0 ? args : ReadRequests())
            {
                module.Execute(request);
                answered.WaitOne(TimeSpan.FromMinutes(2));
            }
        }

        static IEnumerable<string> ReadRequests()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) yield return line;
            }
        }
    }
}
