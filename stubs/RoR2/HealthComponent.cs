// Stand-in for RoR2's HealthComponent (not the real game): health/shield pool, damage through the hook chain, healing, regen and death.
using UnityEngine;

namespace RoR2;

public class HealthComponent : MonoBehaviour
{
    public float health;
    public float shield;
    public bool isRepairing;
    public bool godMode;
    // Set once the body has filled the pool at its first start.
    public bool initialized;
    CharacterBody _body;
    bool deathHandled;

    public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
    public bool alive => health > 0f;
    public float fullHealth => body ? body.maxHealth : health;
    public float fullShield => body ? body.maxShield : 0f;
    public float combinedHealth => health + shield;
    public float Networkhealth { get => health; set => health = value; }

    // Fills health and shield to full (done by CharacterBody at its first start).
    public void ResetHealth()
    {
        health = fullHealth;
        shield = fullShield;
        initialized = true;
        deathHandled = false;
    }

    public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

    public void TakeDamageProcess(DamageInfo damageInfo) =>
        On.RoR2.HealthComponent.RunTakeDamageProcess(this, damageInfo, TakeDamageProcessOriginal);

    static void TakeDamageProcessOriginal(HealthComponent self, DamageInfo damageInfo) => self.ApplyDamage(damageInfo);

    void ApplyDamage(DamageInfo damageInfo)
    {
        if (damageInfo == null || damageInfo.rejected || !alive || godMode) return;
        var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        var amount = damageInfo.damage;
        if (damageInfo.crit) amount *= attackerBody ? attackerBody.critMultiplier : 2f;
        if (!damageInfo.damageType.HasType(DamageType.BypassArmor) && body)
        {
            var armor = body.armor;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
        }
        if (amount < 0f) amount = 0f;
        if (damageInfo.damageType.HasType(DamageType.NonLethal)) amount = Mathf.Min(amount, combinedHealth - 1f);
        var before = combinedHealth;
        var fromShield = Mathf.Min(shield, amount);
        shield -= fromShield;
        health -= amount - fromShield;
        if (health < 0f) health = 0f;
        if (body) body.OnTakeDamage();

        var report = new DamageReport(damageInfo, this, before - combinedHealth, before);
        foreach (var component in GetComponents<Component>())
        {
            if (component is IOnTakeDamageServerReceiver receiver) receiver.OnTakeDamageServer(report);
        }
        GlobalEventManager.ServerDamageDealt(report);
        if (!alive) OnDeath(report);
    }

    void OnDeath(DamageReport report)
    {
        if (deathHandled) return;
        deathHandled = true;
        GlobalEventManager.instance.OnCharacterDeath(report);
        var deathBehavior = GetComponent<CharacterDeathBehavior>();
        if (deathBehavior) deathBehavior.OnDeath();
        else Destroy(gameObject);
        var master = body ? body.master : null;
        if (master) master.OnBodyDeath(body);
    }

    // Kills outright (bypasses the damage hooks).
    public void Suicide(GameObject killerOverride = null)
    {
        if (!alive) return;
        var info = new DamageInfo { attacker = killerOverride, damage = combinedHealth, position = transform.position, procCoefficient = 0f };
        var before = combinedHealth;
        health = 0f;
        shield = 0f;
        OnDeath(new DamageReport(info, this, before, before));
    }

    public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) =>
        On.RoR2.HealthComponent.RunHeal(this, amount, procChainMask, nonRegen, HealOriginal);

    static float HealOriginal(HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
    {
        if (!self.alive || amount <= 0f) return 0f;
        var before = self.health;
        self.health = Mathf.Min(self.health + amount, self.fullHealth);
        return Mathf.Max(0f, self.health - before);
    }

    public void HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask, true);

    void FixedUpdate()
    {
        // Regeneration (per second) goes through Heal as a regen heal.
        if (!initialized || !alive || !body) return;
        var regen = body.regen;
        // Only regen refills anything here, and shield is never restored after damage, unlike the
        // game, where shield recharges once the body goes a few seconds without being hurt.
        if (regen > 0f && health < fullHealth) Heal(regen * Time.fixedDeltaTime, default, false);
    }
}
