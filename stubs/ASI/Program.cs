// Stand-in for the host program that loads ASI plug-ins: it loads one program's assembly, starts
// its IServer on a host and port, and stops it when a line is read on standard input.
using System;
using System.Linq;
using System.Reflection;

namespace ASI
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the plug-in's assembly, the host and the port.
        /// </summary>
        public static void Main(string[] args)
        {
            Type type = Assembly.LoadFrom(args[0]).GetTypes().First(T => !T.IsAbstract && typeof(IServer).IsAssignableFrom(T));
            IServer server = (IServer)Activator.CreateInstance(type);
            server.Init(null);
            server.Start(args[1], int.Parse(args[2]));
            Console.WriteLine(server.Name());
            Console.WriteLine("Status: " + server.Status() + "  Host: " + server.Host());
            Console.WriteLine(server.ErrorMsg());

            Console.ReadLine();
            server.Stop();
            Console.WriteLine(server.ErrorMsg());
            Console.WriteLine("Status: " + server.Status());
        }
    }
}
