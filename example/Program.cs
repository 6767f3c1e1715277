// The start: a console host for the plugin. Plain lines go to the game console, ':' lines are
// the player's input (see README). Command-line arguments reach the plugin as the game's.
using HerbSmokingStart;

var session = new Session();
session.Start();
string line;
while ((line = System.Console.ReadLine()) != null)
    if (!session.Execute(line)) ValheimWorld.Output("Unknown input: " + line);
