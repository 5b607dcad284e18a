/*
 * Drives the plug-in through its Unity messages and private fields, then judges it only by its
 * effect on the game's classes and on the log. The constructor points the loader's folders at a
 * fresh temporary folder, captures standard output and rebuilds the static game state before it
 * creates the plug-in. Run binds the four settings, reads them and installs the patches, in that
 * order. Write then changes cheats the way a player would, by rewriting the settings file and
 * letting Update pick it up. Dispose removes every patch under the plug-in's id, so the next test
 * starts on a native game.
 */
using System;
using System.IO;
using System.Reflection;
using Backend.SceneLoading;
using BepInEx;
using HarmonyLib;
using ScavlandTestTools;
using UnityEngine;
using Xunit;

// Each test starts the plug-in as the start does, and Awake's build check refuses the stand-in game; Run then
// does only what Awake does past it. Patches and flags are global, so every test that patches stays here.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Each test gets its own random folder, so no settings file is left over from another test.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// The stub logger writes to the console, so redirecting the console into this writer makes the
    /// plug-in's messages checkable.
    /// </summary>
    readonly StringWriter log = new StringWriter();
    readonly PlayerHealth health = new PlayerHealth { CurrentValue = 100 };
    readonly PlayerController player;
    readonly Plugin plugin;
    /// <summary>
    /// Each Write sets the file's time one more minute ahead, so every write is later than the
    /// last, whatever the clock's resolution.
    /// </summary>
    int edits;

    public PluginTests()
    {
        Console.SetOut(log);
        Paths.ManagedPath = AppContext.BaseDirectory;
        // This must be set before the plug-in is created, because its base constructor places the
        // settings file under this folder.
        Paths.ConfigPath = folder;
        player = new PlayerController
        {
            Character = new CharacterSO { RunSpeed = 3 },
            Rigidbody2D = new Rigidbody2D(),
            MovementDirection = new Vector2(1, 0),
            StaminaController = new Stamina { Current = 10 },
        };
        // GameManager and the loading flags are static, so they are reset here or a test could
        // inherit another test's state.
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

    /// <summary>
    /// The name must match a private instance field of Plugin; otherwise GetField gives null and
    /// SetValue throws.
    /// </summary>
    void Set(string field, object value) { typeof(Plugin).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(plugin, value); }

    void Run()
    {
        // Defaults are all cheats off with a multiplier of 2. Each Bind also saves the file and
        // creates its folder, which Write needs.
        Set("godSetting", plugin.Config.Bind("Cheats", "GodMode", false, ""));
        Set("speedSetting", plugin.Config.Bind("Movement", "RunSpeedEnabled", false, ""));
        Set("staminaSetting", plugin.Config.Bind("Cheats", "UnlimitedStamina", false, ""));
        Set("multiplierSetting", plugin.Config.Bind("Movement", "RunSpeedMultiplier", 2f, ""));
        var harmony = new Harmony(Plugin.Id);
        Set("harmony", harmony);
        plugin.SendMessage("ReadSettings");
        harmony.PatchAll(typeof(Plugin).Assembly);
    }

    /// <summary>
    /// nextPoll is zeroed first, so a poll time left by an earlier call does not hold this Update
    /// back.
    /// </summary>
    void Update() { Set("nextPoll", 0f); plugin.SendMessage("Update"); }

    void Write(string settings)
    {
        File.WriteAllText(plugin.Config.ConfigFilePath, settings);
        File.SetLastWriteTimeUtc(plugin.Config.ConfigFilePath, DateTime.UtcNow.AddMinutes(++edits));
        Update();
    }

    /// <summary>
    /// With RunSpeed 3 along (1, 0), one FixedUpdate gives 3 when native and 3 × 2 = 6 when
    /// boosted.
    /// </summary>
    float Speed() { player.SendMessage("FixedUpdate"); return player.Rigidbody2D.linearVelocity.magnitude; }

    [Fact]
    public void UnsupportedBuildInstallsNoPatch()
    {
        Assert.Contains("Test Tools disabled", log.ToString());
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        Assert.True(health.TakeDamage(10));
        Assert.Equal(90, health.CurrentValue);
    }

    [Fact]
    public void SettingsFileSwitchesCheatsLive()
    {
        Run();
        Write("[Cheats]\nGodMode = true\nUnlimitedStamina = true\n[Movement]\nRunSpeedEnabled = true\nRunSpeedMultiplier = 3");
        Assert.True(Plugin.God && Plugin.Speed && Plugin.UnlimitedStamina);
        Assert.Equal(3, Plugin.Multiplier);
        // Nothing in the file changed, so Update leaves this flag as code set it.
        Plugin.God = false;
        Update();
        Assert.False(Plugin.God);
        // "fast" cannot parse, so every cheat must end up off, even GodMode, which the file sets
        // to true.
        Write("[Cheats]\nGodMode = true\n[Movement]\nRunSpeedMultiplier = fast");
        Assert.False(Plugin.God || Plugin.Speed || Plugin.UnlimitedStamina);
    }

    [Fact]
    public void GodModeGuardsOnlyTheLivingPlayer()
    {
        Run();
        Write("[Cheats]\nGodMode = true");
        var enemy = new Health { CurrentValue = 50 };
        // Trace: damage and a drop to 95 are refused, so health stays 100, while a rise of 5 gives
        // 105. The enemy falls 50 → 40. During loading damage passes, 105 → 95 → 0, and at 0 the
        // player is no longer protected, so −5 holds.
        Assert.False(health.TakeDamage(10));
        health.CurrentValue -= 5;
        Assert.Equal(100, health.CurrentValue);
        health.CurrentValue += 5;
        Assert.Equal(105, health.CurrentValue);
        Assert.True(enemy.TakeDamage(10));
        Assert.Equal(40, enemy.CurrentValue);
        GameManager.IsLoadingGame = true;
        Assert.True(health.TakeDamage(10));
        GameManager.IsLoadingGame = false;
        SceneLoader.IsLoadingScene = true;
        Assert.True(health.TakeDamage(95));
        SceneLoader.IsLoadingScene = false;
        health.CurrentValue = -5;
        Assert.Equal(-5, health.CurrentValue);
    }

    [Fact]
    public void RunSpeedScalesPlayerRunAndIsReported()
    {
        Run();
        Assert.Equal(3, Speed());
        Write("[Movement]\nRunSpeedEnabled = true");
        Assert.Equal(6, Speed());
        Assert.Contains("Run movement: native=3; boosted=6; actual velocity=6; free stamina actions=0", log.ToString());
    }

    [Fact]
    public void UnlimitedStaminaFreesOnlyThePlayer()
    {
        Run();
        Write("[Cheats]\nUnlimitedStamina = true\n[Movement]\nRunSpeedEnabled = true");
        var other = new Stamina { Current = 2 };
        // Cost 30 passes against 10 and spends nothing; another Stamina still pays normally,
        // refusing 3 from 2, then 2 → 0.
        Assert.True(player.StaminaController.HasEnoughStamina(30));
        Assert.True(player.StaminaController.TryPerformActionWithCost(30));
        Assert.Equal(10, player.StaminaController.Current);
        Assert.False(other.TryPerformActionWithCost(3));
        Assert.True(other.TryPerformActionWithCost(2));
        Assert.Equal(0, other.Current);
        Speed();
        // The player's free action counted above shows up in the next movement report.
        Assert.Contains("free stamina actions=1", log.ToString());
    }

    [Fact]
    public void UnloadRestoresNativeBehaviour()
    {
        Run();
        Write("[Cheats]\nGodMode = true\nUnlimitedStamina = true\n[Movement]\nRunSpeedEnabled = true");
        plugin.SendMessage("OnDestroy");
        Assert.False(Plugin.God || Plugin.Speed || Plugin.UnlimitedStamina);
        // With the flags forced back on, only removed patches keep the game native.
        Plugin.God = Plugin.Speed = Plugin.UnlimitedStamina = true;
        Assert.True(health.TakeDamage(10));
        Assert.Equal(3, Speed());
        Assert.False(player.StaminaController.TryPerformActionWithCost(30));
    }

    [Fact]
    public void RulesClampMultiplierAndPassInvalidSpeeds()
    {
        // Multipliers are kept within 1 to 5, and NaN or infinity falls back to 1. RunSpeed scales
        // only a speed that is positive and finite. Comparing NaN with NaN works because
        // float.Equals treats NaN as equal to itself.
        Assert.Equal(5, TestRules.ClampMultiplier(7));
        Assert.Equal(1, TestRules.ClampMultiplier(.5f));
        Assert.Equal(1, TestRules.ClampMultiplier(float.NaN));
        Assert.Equal(1, TestRules.ClampMultiplier(float.PositiveInfinity));
        Assert.Equal(6, TestRules.RunSpeed(3, 2));
        Assert.Equal(-1, TestRules.RunSpeed(-1, 2));
        Assert.Equal(float.NaN, TestRules.RunSpeed(float.NaN, 2));
        Assert.Equal(float.PositiveInfinity, TestRules.RunSpeed(float.PositiveInfinity, 2));
    }
}
