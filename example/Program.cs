// Runs the mod the way the game and its loader would, one frame a line of standard input; see
// Host for the commands. UserData under the working directory is the loader's UserData folder.
using FlashLightEnhanced.Example;

var host = new Host(Path.Combine(Environment.CurrentDirectory, "UserData"), Console.Out);
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit") host.Run(line);
host.Stop();
