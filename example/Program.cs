using System;
using Example;
using UnityEngine;

// The start: the game root is the working directory (its BepInEx/config holds the plugin's files).
// BepInEx loads the plugin, the level is built, and each line of standard input drives frames.
Driver.Load();
Level.Build();
Host.Frame();
Console.WriteLine("Level ready. Lines: key <Key> | hold <Key> <s> | act <Fire1|Fire2|Punch|Dodge|Slide|Jump|Hook> | "
                  + "scroll <n> | move <x> <y> <s> | kill <EnemyType> | wait <s> | quit | any other line: a debug command");
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!Driver.Run(line, Console.Out)) break;
}
