// Stand-in for the game's own classes (its Assembly-CSharp): only what the plug-in and the start use.
// Patched methods are not inlined, so callers compiled before patching still run the patches.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Health
{
    public virtual float CurrentValue { get; set; }
    public bool IsDead { get { return CurrentValue <= 0; } }

    /// <summary>Lowers CurrentValue by the amount; true when damage was taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeDamage(float amount)
    {
        if (IsDead || amount <= 0) return false;
        CurrentValue -= amount;
        return true;
    }
}

public class PlayerHealth : Health
{
    public override float CurrentValue
    {
        get { return base.CurrentValue; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { base.CurrentValue = value; }
    }
}

public class GameManager
{
    public static GameManager Instance;
    public static bool IsLoadingGame;
    public PlayerController playerController;
}

namespace Backend.SceneLoading
{
    public static class SceneLoader
    {
        public static bool IsLoadingScene;
    }
}

public class Stamina
{
    public float Current;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasEnoughStamina(float cost) { return Current >= cost; }

    /// <summary>Spends the cost when there is enough stamina; says whether it could.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPerformActionWithCost(float cost)
    {
        if (!HasEnoughStamina(cost)) return false;
        Current -= cost;
        return true;
    }
}

public class CharacterSO
{
    public float RunSpeed { get; set; }
}

public class PlayerController : MonoBehaviour
{
    public CharacterSO Character;
    public Rigidbody2D Rigidbody2D;
    public Vector2 MovementDirection;
    public Stamina StaminaController;

    void FixedUpdate() { Rigidbody2D.linearVelocity = MovementDirection * Character.RunSpeed; }
}
