// Stand-in for the iikoFront POS host: IikoFrontHost CONFIG_FOLDER, then one command a line on standard input
// (see Host.Run). It loads the LANRAVEL plug-in, as iikoFront loads the plug-ins it finds.
using IikoFrontHost;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: IikoFrontHost CONFIG_FOLDER  < commands");
    return 2;
}
Directory.CreateDirectory(args[0]);
using var host = new Host(args[0], Console.In, Console.Out);
host.Load(System.Reflection.Assembly.Load("Lanravel.Plugin"));
string line;
while ((line = Console.ReadLine()) != null && host.Run(line))
{
}
return 0;
