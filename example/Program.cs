// The start: does the part of the game and of the BepInEx loader that loads the plug-in, and no more.
using System;
using System.IO;
using BepInEx;
using ScavlandTestTools;
using UnityEngine;

// The stand-in Assembly-CSharp.dll lies in this program's own folder.
Paths.ManagedPath = AppContext.BaseDirectory;
Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");

var player = new PlayerController
{
    Character = new CharacterSO { RunSpeed = 3 },
    Rigidbody2D = new Rigidbody2D(),
    MovementDirection = new Vector2(1, 0),
    StaminaController = new Stamina { Current = 10 },
};
GameManager.Instance = new GameManager { playerController = player };
var health = new PlayerHealth { CurrentValue = 100 };
var enemy = new Health { CurrentValue = 50 };

var plugin = new Plugin();
plugin.SendMessage("Awake");
for (int frame = 1; frame <= 3; frame++)
{
    plugin.SendMessage("Update");
    player.SendMessage("FixedUpdate");
    // An enemy's hit, then a status loss.
    health.TakeDamage(10);
    health.CurrentValue -= 5;
    player.StaminaController.TryPerformActionWithCost(3);
    // The player hits the enemy.
    enemy.TakeDamage(20);
    Console.WriteLine("Frame " + frame + ": health=" + health.CurrentValue + "; enemy=" + enemy.CurrentValue
        + "; velocity=" + player.Rigidbody2D.linearVelocity.magnitude + "; stamina=" + player.StaminaController.Current);
}
plugin.SendMessage("OnDestroy");
