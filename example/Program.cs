/*
 * The start: does the host game's part and no more. It starts the stand-in game, lets the BepInEx
 * stand-in load the built plug-in, starts a run in a level with five C.A.R.T.s bought and four
 * standing in it, and runs frames while the player holds a cart, presses the fuse key from
 * config/shrinkingcart.cfg, puts valuables into the new cart and takes one out again. Last it
 * builds the next level's truck list.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Game.Start();
Chainloader.Start(AppContext.BaseDirectory);

StatsManager.instance.RunStartStats();
for (int i = 0; i < 5; i++)
    Game.Buy(Game.CartName);
var carts = Game.LoadLevel(4, 2);
carts[0].GetComponent<PhysGrabObject>().grabbedLocal = true;
Engine.Run(2);

string line = File.ReadLines(Path.Combine(Paths.ConfigPath, "shrinkingcart.cfg")).First(l => l.StartsWith("FuseKey"));
var key = Enum.Parse<KeyCode>(line.Split('=')[1].Trim());
Console.WriteLine($"> The player presses {key}.");
UnityInput.Current.Press(key);
Engine.Run(15);

GameObject shrinking = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)
    .First(c => c.GetComponent<ItemAttributes>().item.name == "Item Cart Shrinking").gameObject;
Console.WriteLine($"> A Shrinking C.A.R.T. stands at {shrinking.transform.position}.");
var valuables = new[] { ("Vase", 0.5f), ("Painting", 1.0f), ("Ring", 0.1f) }
    .Select(v => Game.SpawnValuable(v.Item1, shrinking.transform.position + Vector3.up * 0.5f, v.Item2)).ToList();
void Sizes(string when)
{
    foreach (var valuable in valuables)
        Console.WriteLine($"> {when}: {valuable.name} has the scale {valuable.transform.localScale}.");
}
Console.WriteLine("> Three valuables are put into it.");
Engine.Run(50);
Sizes("In the cart");
Console.WriteLine("> The vase is taken out.");
valuables[0].transform.position += new Vector3(0f, 0f, 5f);
Engine.Run(60);
Sizes("Later");

Console.WriteLine("> The next level loads with one cart spot in the truck, and its truck list is built.");
Game.LoadLevel(0, 1);
ItemManager.instance.GetPurchasedItems();
Console.WriteLine($"> Truck list: {string.Join(", ", ItemManager.instance.purchasedItems.Select(i => i.itemName))}; " +
                  $"cart spots: {ItemManager.instance.itemVolumes.Count}.");
