using GearHeim.Example;

// Starts the world and reads one command a line from standard input (see README.md).
var host = new Host();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    System.Console.WriteLine("> " + line.Trim());
    System.Console.Write(host.Run(line));
}
