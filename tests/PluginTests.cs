using System;
using System.IO;
using Backend.SceneLoading;
using BepInEx;
using HarmonyLib;
using ScavlandTestTools;
using UnityEngine;
using Xunit;

// Each test starts the plug-in as the start does, and Awake's build check refuses the stand-in game.
// Patches and flags are global, so every test that patches stays here.
public sealed class PluginTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly StringWriter log = new StringWriter();
    readonly PlayerHealth health = new PlayerHealth { CurrentValue = 100 };
    readonly PlayerController player;
    readonly Plugin plugin;

    public PluginTests()
    {
        Console.SetOut(log);
        Paths.ManagedPath = AppContext.BaseDirectory;
        Paths.ConfigPath = folder;
        player = new PlayerController
        {
            Character = new CharacterSO { RunSpeed = 3 },
            Rigidbody2D = new Rigidbody2D(),
            MovementDirection = new Vector2(1, 0),
            StaminaController = new Stamina { Current = 10 },
        };
        GameManager.Instance = new GameManager { playerController = player };
        GameManager.IsLoadingGame = SceneLoader.IsLoadingScene = false;
        plugin = new Plugin();
        plugin.SendMessage("Awake");
    }

    public void Dispose()
    {
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void UnsupportedBuildInstallsNoPatch()
    {
        Assert.Contains("Test Tools disabled", log.ToString());
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        Assert.True(health.TakeDamage(10));
        Assert.Equal(90, health.CurrentValue);
    }
}
