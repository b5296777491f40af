// Stand-in for the game's RoR2.CharacterAI (not the real game): an AI brain on a master and its skill drivers.
using UnityEngine;

namespace RoR2.CharacterAI;

public class BaseAI : MonoBehaviour
{
    // Something the AI is aware of: a body object and its best hurt box.
    public class Target
    {
        public readonly BaseAI owner;
        GameObject _gameObject;

        public Target(BaseAI owner) { this.owner = owner; }

        public GameObject gameObject
        {
            get => _gameObject;
            set
            {
                _gameObject = value;
                characterBody = value ? value.GetComponent<CharacterBody>() : null;
                healthComponent = characterBody ? characterBody.healthComponent : null;
                bestHurtBox = characterBody ? characterBody.mainHurtBox : null;
            }
        }

        public CharacterBody characterBody { get; private set; }
        public HealthComponent healthComponent { get; private set; }
        public HurtBox bestHurtBox;

        public void Reset() { gameObject = null; }
    }

    public struct SkillDriverEvaluation
    {
        public AISkillDriver dominantSkillDriver;
        public Target target;
        public Target aimTarget;
    }

    public float enemyAttentionDuration = 5f;
    public float enemyAttention;
    public Target currentEnemy;
    public Target leader;
    public SkillDriverEvaluation skillDriverEvaluation;
    public AISkillDriver[] skillDrivers = new AISkillDriver[0];
    public CharacterMaster master;
    // Strafing goes one way around the target, turning back every StrafeFlipTime seconds.
    const float StrafeFlipTime = 3f;
    float strafeSide = 1f, strafeTimer;

    void Awake()
    {
        currentEnemy = new Target(this);
        leader = new Target(this);
        master = GetComponent<CharacterMaster>();
        skillDrivers = GetComponents<AISkillDriver>();
    }

    public CharacterBody body => master ? master.GetBody() : null;

    public void SetBaseAIEnabled(bool enabled)
    {
        this.enabled = enabled;
        if (enabled) return;
        skillDriverEvaluation = default;
        ApplyInputs(null, null);
    }

    void FixedUpdate()
    {
        var self = body;
        if (!self || !self.healthComponent || !self.healthComponent.alive) return;
        UpdateLeader();
        UpdateEnemy(self);
        skillDriverEvaluation = Evaluate(self);
        ApplyInputs(self, skillDriverEvaluation.dominantSkillDriver);
    }

    // The leader is the owner master's current body (a respawned owner is followed too).
    void UpdateLeader()
    {
        var owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
        var ownerBody = owner ? owner.GetBodyObject() : null;
        if (ownerBody && leader.gameObject != ownerBody) leader.gameObject = ownerBody;
    }

    // An enemy is kept while attention lasts and it lives; then the nearest living enemy within reach is taken.
    void UpdateEnemy(CharacterBody self)
    {
        if (enemyAttention > 0f) enemyAttention -= Time.fixedDeltaTime;
        if (enemyAttention > 0f && Alive(currentEnemy)) return;
        var reach = 0f;
        foreach (var driver in skillDrivers)
            if (driver.enabled && driver.moveTargetType == AISkillDriver.TargetType.CurrentEnemy) reach = Mathf.Max(reach, driver.maxDistance);
        CharacterBody nearest = null;
        var best = reach;
        // Any living enemy body within reach counts, measured core to core, with no line-of-sight
        // test; the game's BaseAI finds its enemy through a hurt-box search that can require
        // sight.
        var enemies = TeamMask.GetEnemyTeams(self.teamIndex);
        foreach (var other in CharacterBody.instancesList)
        {
            if (!other || other == self || !enemies.HasTeam(other.teamIndex) || !other.healthComponent || !other.healthComponent.alive) continue;
            var distance = Vector3.Distance(self.corePosition, other.corePosition);
            if (distance <= best) { best = distance; nearest = other; }
        }
        if (nearest) { currentEnemy.gameObject = nearest.gameObject; enemyAttention = enemyAttentionDuration; }
        else if (!Alive(currentEnemy)) currentEnemy.Reset();
    }

    static bool Alive(Target target) => target.characterBody && target.healthComponent && target.healthComponent.alive;

    Target TargetOf(AISkillDriver driver) => driver.moveTargetType switch
    {
        AISkillDriver.TargetType.CurrentEnemy => currentEnemy,
        AISkillDriver.TargetType.CurrentLeader => leader,
        _ => null,
    };

    static Vector3 PositionOf(Target target) => target.bestHurtBox ? target.bestHurtBox.transform.position : target.characterBody.corePosition;

    // Nothing of the world between the body's core and the target.
    static bool HasLoS(CharacterBody self, Target target)
    {
        var to = PositionOf(target) - self.corePosition;
        return to.magnitude < 1e-3f || !Physics.Raycast(self.corePosition, to.normalized, to.magnitude, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }

    // The first driver, in component order, whose target, distance window, sight and skill conditions hold.
    SkillDriverEvaluation Evaluate(CharacterBody self)
    {
        foreach (var driver in skillDrivers)
        {
            if (!driver || !driver.enabled) continue;
            var target = TargetOf(driver);
            if (target == null || !Alive(target)) continue;
            var distance = Vector3.Distance(self.corePosition, PositionOf(target));
            if (distance < driver.minDistance || distance > driver.maxDistance) continue;
            if (driver.selectionRequiresTargetLoS && !HasLoS(self, target)) continue;
            if (driver.requireSkillReady)
            {
                var skill = self.skillLocator ? self.skillLocator.GetSkill(driver.skillSlot) : null;
                if (!skill || !skill.IsReady()) continue;
            }
            return new SkillDriverEvaluation { dominantSkillDriver = driver, target = target, aimTarget = driver.aimType == AISkillDriver.AimType.AtCurrentEnemy ? currentEnemy : target };
        }
        return default;
    }

    // Writes the driver's move, aim, skill button and sprint into the body's input bank; no driver means idle.
    void ApplyInputs(CharacterBody self, AISkillDriver driver)
    {
        self = self ? self : body;
        var input = self ? self.inputBank : null;
        if (!input) return;
        var move = Vector3.zero;
        var target = driver ? skillDriverEvaluation.target : null;
        if (target != null)
        {
            var to = PositionOf(target) - self.corePosition;
            var toward = to.sqrMagnitude > 1e-6f ? to.normalized : Vector3.zero;
            strafeTimer += Time.fixedDeltaTime;
            if (strafeTimer >= StrafeFlipTime) { strafeTimer = 0f; strafeSide = -strafeSide; }
            // The body moves straight toward, away from or around the target; the game's BaseAI
            // usually routes through its navigation node graph instead.
            move = driver.movementType switch
            {
                AISkillDriver.MovementType.ChaseMoveTarget => toward,
                AISkillDriver.MovementType.FleeMoveTarget => -toward,
                AISkillDriver.MovementType.StrafeMovetarget => Vector3.Cross(Vector3.up, toward).normalized * strafeSide,
                _ => Vector3.zero,
            };
            var aimTarget = skillDriverEvaluation.aimTarget;
            switch (driver.aimType)
            {
                case AISkillDriver.AimType.AtMoveTarget: input.aimDirection = toward; break;
                case AISkillDriver.AimType.AtCurrentEnemy when aimTarget != null && Alive(aimTarget): input.aimDirection = PositionOf(aimTarget) - self.corePosition; break;
                case AISkillDriver.AimType.AtCurrentLeader when Alive(leader): input.aimDirection = PositionOf(leader) - self.corePosition; break;
                case AISkillDriver.AimType.MoveDirection: input.aimDirection = move; break;
            }
        }
        input.moveVector = move;
        var slot = target != null && (!driver.activationRequiresTargetLoS || HasLoS(self, target)) ? driver.skillSlot : SkillSlot.None;
        Press(self, ref input.skill1, SkillSlot.Primary, slot);
        Press(self, ref input.skill2, SkillSlot.Secondary, slot);
        Press(self, ref input.skill3, SkillSlot.Utility, slot);
        Press(self, ref input.skill4, SkillSlot.Special, slot);
        var sprint = driver && target != null && driver.shouldSprint && move != Vector3.zero;
        input.sprint.PushState(sprint);
        self.isSprinting = sprint;
    }

    // Holds the driver's button; a key-press skill whose press was taken is let go for a step so it can fire again.
    static void Press(CharacterBody self, ref InputBankTest.ButtonState button, SkillSlot mine, SkillSlot wanted)
    {
        var skill = self.skillLocator ? self.skillLocator.GetSkill(mine) : null;
        var down = mine == wanted && !(skill && skill.mustKeyPress && button.down && button.hasPressBeenClaimed);
        button.PushState(down);
    }
}

public class AISkillDriver : MonoBehaviour
{
    public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
    public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
    public enum AimType { None, MoveDirection, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader }

    public string customName;
    public SkillSlot skillSlot = SkillSlot.None;
    public bool requireSkillReady;
    public TargetType moveTargetType;
    public float minDistance;
    public float maxDistance = float.PositiveInfinity;
    public bool selectionRequiresTargetLoS;
    public bool activationRequiresTargetLoS;
    public MovementType movementType = MovementType.ChaseMoveTarget;
    public AimType aimType = AimType.AtMoveTarget;
    public bool shouldSprint;
    /// <summary>
    /// Nothing in this stub reads this flag, since movement here is always straight-line; in the
    /// game it makes a driver skip the node graph.
    /// </summary>
    public bool ignoreNodeGraph;
}
