/*
 * A BepInEx plugin checks that the game assembly matches one expected SHA-256 digest and, if it
 * does, installs Harmony patches for player invulnerability, a run-speed multiplier and free
 * stamina. Each patch reads static settings on Plugin on every call. Update reloads those settings
 * whenever the config file's write time changes. Any failure during setup or reload switches all
 * three features off, and OnDestroy also clears them and removes the patches. The run-speed patch
 * rewrites FixedUpdate's IL and passes the sampled speeds back to Plugin for periodic logging.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using HarmonyLib;
using UnityEngine;
namespace ScavlandTestTools
{
    [BepInPlugin(Id, "Scavland Test Tools", "0.1.1")]
    [BepInProcess("Scavland.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.brivolor.testtools";
        Harmony harmony;
        ConfigEntry<bool> godSetting, speedSetting, staminaSetting;
        ConfigEntry<float> multiplierSetting;
        DateTime settingsStamp;
        float nextPoll;
        /// <summary>
        /// Each patch checks these flags on every call, so clearing them restores native behaviour
        /// without unpatching.
        /// </summary>
        internal static bool God, Speed, UnlimitedStamina;
        internal static float Multiplier = 1;
        /// <summary>
        /// Gives the static patch code access to this instance's logger and counters; it is null
        /// after OnDestroy.
        /// </summary>
        internal static Plugin Live;
        float nextSpeedReport;
        /// <summary>
        /// Counts free TryPerformActionWithCost calls between movement reports and is reset by each
        /// report.
        /// </summary>
        int staminaActions;

        void Awake()
        {
            useGUILayout = false;
            Live = this;
            // If hashing, binding or patching throws, the catch clears every flag and removes any
            // patches already applied.
            try
            {
                const string expected = "059A9D4A801B4DE2B1659A6D98A0BD24651CD8B5EF57C8CA034EACECA9DB0EC5";
                // BitConverter.ToString gives upper-case hex pairs joined by dashes, so removing
                // the dashes yields a string comparable to the constant; any other assembly throws
                // before a patch exists.
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll")))
                    if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expected)
                        throw new InvalidOperationException("Unsupported Scavland assembly; no test hooks installed.");
                godSetting = Config.Bind("Cheats", "GodMode", false, "Prevent player combat and status HP loss. Does not heal or affect enemies. OFF restores native behavior immediately.");
                speedSetting = Config.Bind("Movement", "RunSpeedEnabled", false, "Enable the run-speed multiplier; walking, rolling and other actors keep native speed.");
                staminaSetting = Config.Bind("Cheats", "UnlimitedStamina", false, "Player stamina costs are free. OFF restores native costs; no stamina values or debug flags are rewritten.");
                multiplierSetting = Config.Bind("Movement", "RunSpeedMultiplier", 2f, new ConfigDescription("Running speed multiplier, 1 = native. Native stamina and terrain restrictions remain.", new AcceptableValueRange<float>(1, 5)));
                // Settings are read before patching so the first patched call sees configured
                // values; this also records the timestamp that Update compares against.
                ReadSettings();
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Test Tools 0.1.1 ready. God=" + God + "; run boost=" + Speed + "; multiplier=" + Multiplier + "; unlimited stamina=" + UnlimitedStamina + ". Actual FixedUpdate movement hook; live Control Panel.");
            }
            catch (Exception e) { God = Speed = UnlimitedStamina = false; if (harmony != null) harmony.UnpatchAll(Id); Logger.LogError("Test Tools disabled: " + e); }
        }
        void ReadSettings()
        {
            God = godSetting.Value;
            Speed = speedSetting.Value;
            UnlimitedStamina = staminaSetting.Value;
            Multiplier = TestRules.ClampMultiplier(multiplierSetting.Value);
            settingsStamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        }
        void Update()
        {
            // Unscaled time keeps polling at most twice a second even while timeScale is zero; a
            // null harmony means Awake failed before creating it, so no reloads happen.
            if (harmony == null || Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + .5f;
            // A failed reload turns every feature off rather than keeping the earlier values.
            try
            {
                // Only a changed write time triggers Config.Reload; an unchanged file costs just
                // this timestamp read.
                if (File.GetLastWriteTimeUtc(Config.ConfigFilePath) == settingsStamp) return;
                Config.Reload();
                ReadSettings();
                Logger.LogInfo("Test settings: God=" + God + "; run boost=" + Speed + "; multiplier=" + Multiplier + "; unlimited stamina=" + UnlimitedStamina);
            }
            catch (Exception e) { God = Speed = UnlimitedStamina = false; Logger.LogError("Invalid test settings; native behavior restored: " + e.Message); }
        }
        /// <summary>
        /// True only for a living PlayerHealth with God on and no game or scene load running, so
        /// loading code can set health freely and enemies keep taking damage.
        /// </summary>
        internal static bool Protect(Health health)
        {
            return God && health is PlayerHealth && !GameManager.IsLoadingGame
                && !Backend.SceneLoading.SceneLoader.IsLoadingScene && !health.IsDead;
        }
        void OnDestroy()
        {
            UnlimitedStamina = Speed = God = false;
            if (harmony != null) harmony.UnpatchAll(Id);
            if (Live == this) Live = null;
        }
        /// <summary>
        /// Matches by reference only the Stamina owned by the current player's controller; other
        /// actors pay native costs.
        /// </summary>
        internal static bool FreeStamina(Stamina stamina)
        {
            if (!UnlimitedStamina || GameManager.IsLoadingGame || Backend.SceneLoading.SceneLoader.IsLoadingScene)
                return false;
            var game = GameManager.Instance;
            return game != null && game.playerController != null && game.playerController.StaminaController == stamina;
        }
        internal static void RecordFreeAction() { if (Live != null) Live.staminaActions++; }
        /// <summary>
        /// Throttled to one log line per 10 seconds and skipped when there is no rigidbody or the
        /// squared direction is below 0.01, meaning a length under 0.1.
        /// </summary>
        internal void ReportMovement(PlayerController player, float native, float boosted)
        {
            if (Time.unscaledTime < nextSpeedReport || player.Rigidbody2D == null || player.MovementDirection.sqrMagnitude < .01f) return;
            nextSpeedReport = Time.unscaledTime + 10;
            Logger.LogInfo("Run movement: native=" + native + "; boosted=" + boosted + "; actual velocity=" + player.Rigidbody2D.linearVelocity.magnitude + "; free stamina actions=" + staminaActions);
            staminaActions = 0;
        }
    }
    [HarmonyPatch(typeof(Health), "TakeDamage")]
    internal static class GodCombatPatch
    {
        /// <summary>
        /// Returning false skips TakeDamage for the protected player and reports false as its
        /// result.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Health __instance, ref bool __result)
        {
            if (!Plugin.Protect(__instance)) return true;
            __result = false; return false;
        }
    }
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.CurrentValue), MethodType.Setter)]
    internal static class GodHealthPatch
    {
        /// <summary>
        /// The setter runs unless protected and lowering health: 80 to 60 is blocked, while 60 to
        /// 80 is allowed, so healing still works.
        /// </summary>
        static bool Prefix(PlayerHealth __instance, float value) { return !Plugin.Protect(__instance) || value >= __instance.CurrentValue; }
    }
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class RunSpeedPatch
    {
        /// <summary>
        /// Set only when ScaleRunSpeed actually boosted this controller during the current
        /// FixedUpdate; Prefix clears it so Postfix logs only boosted frames.
        /// </summary>
        static PlayerController sampledPlayer;
        static float nativeSpeed, boostedSpeed;
        static float ScaleRunSpeed(float native, PlayerController player)
        {
            if (!Plugin.Speed || GameManager.IsLoadingGame) return native;
            sampledPlayer = player; nativeSpeed = native;
            // For example, native 4 with multiplier 2 returns 8.
            boostedSpeed = TestRules.RunSpeed(native, Plugin.Multiplier);
            return boostedSpeed;
        }
        static void Prefix() { sampledPlayer = null; }
        static void Postfix(PlayerController __instance)
        {
            if (sampledPlayer == __instance && Plugin.Live != null) Plugin.Live.ReportMovement(__instance, nativeSpeed, boostedSpeed);
            sampledPlayer = null;
        }
        /// <summary>
        /// After the RunSpeed getter leaves a float on the stack, ldarg_0 pushes the controller,
        /// and the call to ScaleRunSpeed consumes both and leaves the scaled speed in its place.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var getter = AccessTools.PropertyGetter(typeof(CharacterSO), nameof(CharacterSO.RunSpeed));
            int count = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(getter))
                {
                    count++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RunSpeedPatch), nameof(ScaleRunSpeed)));
                }
            }
            // Exactly one getter call is expected; any other count throws while Harmony enumerates
            // the instructions, so PatchAll fails and Awake's catch disables everything.
            if (count != 1) throw new InvalidOperationException("Native FixedUpdate run-speed read changed.");
        }
    }
    [HarmonyPatch]
    internal static class UnlimitedStaminaPatch
    {
        /// <summary>
        /// Shared by both target methods: a true __result means the action succeeded or enough
        /// stamina exists, and only TryPerformActionWithCost is counted.
        /// </summary>
        static bool Prefix(Stamina __instance, MethodBase __originalMethod, ref bool __result)
        {
            if (!Plugin.FreeStamina(__instance)) return true;
            __result = true;
            if (__originalMethod.Name == nameof(Stamina.TryPerformActionWithCost)) Plugin.RecordFreeAction();
            return false;
        }
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Stamina), nameof(Stamina.TryPerformActionWithCost));
            yield return AccessTools.DeclaredMethod(typeof(Stamina), nameof(Stamina.HasEnoughStamina));
        }
    }
    internal static class TestRules
    {
        /// <summary>
        /// NaN or infinity gives 1, and other values clamp to the range 1 to 5: for example, 7
        /// becomes 5, 0.5 becomes 1 and 3.5 stays 3.5.
        /// </summary>
        internal static float ClampMultiplier(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 1 : Math.Max(1, Math.Min(5, value)); }
        /// <summary>
        /// Zero, negative or non-finite native speeds pass through unchanged, so -1 stays -1
        /// instead of being multiplied.
        /// </summary>
        internal static float RunSpeed(float native, float multiplier) { return native <= 0 || float.IsNaN(native) || float.IsInfinity(native) ? native : native * ClampMultiplier(multiplier); }
    }
}
