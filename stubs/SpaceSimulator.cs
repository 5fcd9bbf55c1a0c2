// Stand-in for the game, SpaceSimulator.exe, which isn't on these machines: started, it appends a
// line to played.txt in its working folder, so a start by the setup can be seen there, and ends.
// Build: mcs -out:SpaceSimulator.exe stubs/SpaceSimulator.cs
using System;
using System.IO;

static class Game
{
    static void Main(string[] args) => File.AppendAllText("played.txt", "played in " + Environment.CurrentDirectory + "\n");
}
