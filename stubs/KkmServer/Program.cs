// Замена KkmServer для проб: касса и терминал на http://localhost:5893 (или на порту из первого аргумента), пока не нажат Enter.
using KkmServer;

using var server = new KkmStub(args.Length > 0 ? int.Parse(args[0]) : 5893);
Console.WriteLine($"KkmServer (замена) слушает {server.Url}. Enter — остановить.");
Console.ReadLine();
