/*
 * The start: reads commands, one a line, from standard input and runs one frame after each, with
 * the host playing the game and BepInEx for the plug-in. The README lists the commands.
 */
using System;
using HazelStakes;

using var host = new Host();
string line;
while ((line = Console.ReadLine()) != null && host.Run(line))
{
}
