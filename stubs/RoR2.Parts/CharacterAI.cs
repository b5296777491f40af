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

    void Awake()
    {
        currentEnemy = new Target(this);
        leader = new Target(this);
        master = GetComponent<CharacterMaster>();
        skillDrivers = GetComponents<AISkillDriver>();
    }

    public CharacterBody body => master ? master.GetBody() : null;

    public void SetBaseAIEnabled(bool enabled) { this.enabled = enabled; }

    void FixedUpdate()
    {
        if (enemyAttention > 0f) enemyAttention -= Time.fixedDeltaTime;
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
    public bool ignoreNodeGraph;
}
