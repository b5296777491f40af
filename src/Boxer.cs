/*
 * Adds a frontal block and several helper behaviours for a fighter character. Guard keeps a static
 * map from health component to guard. While a guard is raised, a damage hook installed by Init
 * rejects any hit whose source lies in front of the body's aim and adds that hit's damage to the
 * bank. FaceAim turns the owner's rigidbody toward the aim, Focus makes a server AI drop a dead
 * enemy, and Taunter re-taunts nearby characters on a timer. Gloves poses two glove pivots for
 * punches and guard, then bends each arm after its glove with a two-bone solve.
 */
using RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;
using UnityEngine.Networking;

namespace CommandoDrone
{
    // Guard blocks anything that hits you from the front and banks the damage it stops.
    internal static class Boxer
    {
        // Guard — which health components have it up, and the damage it has banked.
        internal sealed class Guard : MonoBehaviour
        {
            /// <summary>
            /// Static and shared by every guard. A health component is in it only between
            /// Raise(true) and Raise(false) or destruction, and the damage hook looks guards up
            /// here.
            /// </summary>
            internal static readonly System.Collections.Generic.Dictionary<RoR2.HealthComponent, Guard> Up = new System.Collections.Generic.Dictionary<RoR2.HealthComponent, Guard>();
            internal float stored;

            internal void Raise(bool up)
            {
                // The guard must sit on the same object as the health component it protects.
                RoR2.HealthComponent h = GetComponent<RoR2.HealthComponent>();
                if (up)
                {
                    // Raising again starts the bank from zero.
                    stored = 0f;
                    Up[h] = this;
                }
                else
                    Up.Remove(h);
            }

            private void OnDestroy()
            {
                // Unregisters on destruction so the static map holds no destroyed guard.
                Up.Remove(GetComponent<RoR2.HealthComponent>());
            }
        }

        internal static GameObject BlockEffect;

        internal static void Init()
        {
            BlockEffect = DroneSurvivor.Load<GameObject>(RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab);
            On.RoR2.HealthComponent.TakeDamageProcess += (orig, self, damageInfo) =>
            {
                // The Count check skips the lookup while no guard is up. Hits already rejected
                // elsewhere are neither banked nor shown.
                if (Guard.Up.Count > 0 && Guard.Up.TryGetValue(self, out Guard guard) && !damageInfo.rejected && FromFront(self.body, damageInfo))
                {
                    // The full damage is banked before rejection, and orig still runs below with
                    // the hit marked rejected.
                    guard.stored += damageInfo.damage;
                    damageInfo.rejected = true;
                    // A damage position of zero is taken as unknown, so the effect plays at the
                    // body's centre instead.
                    RoR2.EffectManager.SimpleEffect(BlockEffect, damageInfo.position == Vector3.zero ? self.body.corePosition : damageInfo.position, Quaternion.identity, true);
                }
                orig(self, damageInfo);
            };
        }

        private static bool FromFront(RoR2.CharacterBody body, RoR2.DamageInfo damageInfo)
        {
            // The attacker's body centre is preferred; without an attacker body the hit's own
            // position is used.
            RoR2.CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<RoR2.CharacterBody>() : null;
            Vector3 from = attacker ? attacker.corePosition : damageInfo.position;
            if (from == Vector3.zero || !body.inputBank)
                return false;
            // Front means the source lies in the half-space the aim points into. With aim (0,0,1),
            // a source at offset (1,0,1) gives dot 1 and is blocked, and one at (0,0,-1) gives -1.
            // A source exactly to the side gives 0 and is not blocked.
            return Vector3.Dot(body.inputBank.aimDirection, from - body.corePosition) > 0f;
        }

        // ---- the fighter's feet ------------------------------------------------
        //
        // Keeps the body squared off on where it is aiming, turning toward it at a fixed rate.

        internal sealed class FaceAim : MonoBehaviour
        {
            private RoR2.CharacterBody body;
            private Rigidbody rigid;
            private const float DegreesPerSecond = 720f;

            private void Awake()
            {
                body = GetComponent<RoR2.CharacterBody>();
                rigid = GetComponent<Rigidbody>();
            }

            private void FixedUpdate()
            {
                // Only the copy with effective authority over the body steers it.
                if (!body.hasEffectiveAuthority || !body.inputBank || !rigid)
                    return;

                // Aim is flattened so the body only yaws. Looking almost straight up or down
                // leaves a tiny vector, and the turn is skipped.
                Vector3 forward = Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up);
                if (forward.sqrMagnitude < 0.0001f)
                    return;
                // Clears any spin so physics does not fight the turn. At 720°/s and a 0.02 s step,
                // the body turns at most 14.4° per step.
                rigid.angularVelocity = Vector3.zero;
                rigid.MoveRotation(Quaternion.RotateTowards(rigid.rotation, Quaternion.LookRotation(forward), DegreesPerSecond * Time.fixedDeltaTime));
            }
        }

        // ---- the fighter's eyes ------------------------------------------------
        //
        // The dead are forgotten: an AI whose current enemy has died lets go of it.
        internal sealed class Focus : MonoBehaviour
        {
            private RoR2.CharacterAI.BaseAI ai;
            private void Awake() { ai = GetComponent<RoR2.CharacterAI.BaseAI>(); }

            private void FixedUpdate()
            {
                RoR2.CharacterBody foe = ai ? ai.currentEnemy.characterBody : null;
                // Server only; the foe is read from the AI's current target each step.
                if (NetworkServer.active && foe && foe.healthComponent && !foe.healthComponent.alive)
                    ai.currentEnemy.Reset();
            }
        }

        // ---- the taunt ---------------------------------------------------------
        //
        // While a taunt holds, whoever is within range is taunted again every half second.
        internal sealed class Taunter : MonoBehaviour
        {
            private RoR2.CharacterBody body;
            private float radius, until, next;
            private const float Interval = 0.5f;

            private void Awake() { body = GetComponent<RoR2.CharacterBody>(); }

            internal void Begin(float duration, float range)
            {
                radius = range;
                until = Time.fixedTime + duration;
                // Zero lets the first taunt happen on the next fixed step.
                next = 0f;
            }

            private void FixedUpdate()
            {
                // Stops once the duration is over or the taunter is dead; between pulses, next
                // limits the rate to one per 0.5 s.
                if (!NetworkServer.active || Time.fixedTime >= until || Time.fixedTime < next || !body.healthComponent.alive)
                    return;
                next = Time.fixedTime + Interval;
                Referee.Taunt(body, radius, 1f);
            }
        }

        internal sealed class Gloves : MonoBehaviour
        {
            private sealed class Glove
            {
                internal Transform pivot;
                internal Vector3 rest, offset;
                /// <summary>
                /// Assigned from a Vector2, so z is always zero.
                /// </summary>
                internal Vector3 punch;      // x: forward, y: up
                internal float until;
                internal Arm arm;
            }

            // The guard holds both gloves raised, pulled back toward the body and in toward the face line.
            internal bool guard;
            private const float GuardTuck = 0.3f;     // m, toward the body
            private const float GuardInward = 0.35f;  // m, toward the face line
            private const float GuardRise = 0.3f;

            // The arm's own bones, for reaching: shoulder and elbow rest rotations, the wrist's place in the
            // elbow's frame, and the two bone lengths.
            private sealed class Arm
            {
                internal Transform shoulder, elbow, wrist;
                internal Quaternion shoulderRest, elbowRest;
                internal Vector3 forearmEnd;
                internal float upper, fore;
            }

            private Transform body;
            private Glove left, right;
            private const float Speed = 22f;

            private void Start()
            {
                // The model must be on this object, and both gloves must exist or posing is
                // switched off; an arm is optional for each glove.
                RoR2.CharacterModel model = GetComponent<RoR2.CharacterModel>();
                body = model && model.body ? model.body.transform : null;

                Transform[] parts = GetComponentsInChildren<Transform>(true);
                Transform Find(string name) => System.Linq.Enumerable.FirstOrDefault(parts, t => t.name == name);

                left = Make(Find("GloveLeft"), Find("ShoulderLeft"), Find("ElbowLeft"), Find("WristLeft"));
                right = Make(Find("GloveRight"), Find("ShoulderRight"), Find("ElbowRight"), Find("WristRight"));

                if (!body || left == null || right == null)
                    enabled = false;
            }

            private static Glove Make(Transform pivot, Transform shoulder, Transform elbow, Transform wrist)
            {
                if (!pivot)
                    return null;
                Glove glove = new Glove { pivot = pivot, rest = pivot.localPosition };
                // An arm is built only when all three bones exist, and its bone lengths are
                // measured once from the starting pose.
                if (shoulder && elbow && wrist)
                    glove.arm = new Arm { shoulder = shoulder, elbow = elbow, wrist = wrist,
                        shoulderRest = shoulder.localRotation, elbowRest = elbow.localRotation,
                        forearmEnd = elbow.InverseTransformPoint(wrist.position),
                        upper = Vector3.Distance(shoulder.position, elbow.position),
                        fore = Vector3.Distance(elbow.position, wrist.position) };
                return glove;
            }

            // Two-bone solve: from the rest pose, the shoulder is turned so the elbow lands where the solve
            // puts it, then the elbow is turned so the forearm points at the wrist.
            private static void Reach(Arm a)
            {
                // Starting from the rest pose keeps the solve from building on last frame's result
                // and fixes the side the elbow bends toward.
                a.shoulder.localRotation = a.shoulderRest;
                a.elbow.localRotation = a.elbowRest;

                Vector3 s = a.shoulder.position, w = a.wrist.position, cur = a.elbow.position;
                Vector3 d = w - s;
                // Clamping keeps the target within what two bones can reach, so the triangle below
                // exists and the square root stays real.
                float dist = Mathf.Clamp(d.magnitude, Mathf.Abs(a.upper - a.fore) + 0.001f, a.upper + a.fore - 0.001f);
                Vector3 axis = d.normalized;
                Vector3 bend = Vector3.ProjectOnPlane(cur - s, axis).normalized;
                // By the law of cosines, this is the distance from the shoulder along the axis to
                // the elbow's foot point. Example: upper = fore = 0.3 and dist = 0.4 give along =
                // 0.2, with the elbow 0.224 off the axis.
                float along = (a.upper * a.upper - a.fore * a.fore + dist * dist) / (2f * dist);
                Vector3 want = s + axis * along + bend * Mathf.Sqrt(Mathf.Max(a.upper * a.upper - along * along, 0f));
                a.shoulder.rotation = Quaternion.FromToRotation(cur - s, want - s) * a.shoulder.rotation;

                Vector3 fore = a.elbow.TransformPoint(a.forearmEnd) - a.elbow.position;
                a.elbow.rotation = Quaternion.FromToRotation(fore, w - a.elbow.position) * a.elbow.rotation;
            }

            internal void Punch(bool leftGlove, float forward, float up, float hold)
            {
                Glove glove = leftGlove ? left : right;
                if (glove == null || !body)
                    return;
                // Forward and up are applied in the body's frame each LateUpdate, so the punch
                // follows the body as it turns; a later punch on the same glove replaces this one.
                glove.punch = new Vector2(forward, up);
                glove.until = Time.time + hold;
            }

            private void LateUpdate()
            {
                foreach (Glove glove in new[] { left, right })
                {
                    Vector3 want = Vector3.zero;
                    // A punch in progress wins over the guard; with neither, the glove eases back
                    // to rest.
                    if (Time.time < glove.until)
                        want = body.forward * glove.punch.x + body.up * glove.punch.y;
                    else if (guard)
                    {
                        // Up, back, and in from this glove's own side of the body.
                        Vector3 fromChest = glove.pivot.parent.TransformPoint(glove.rest) - body.position;
                        // The side component points out toward this glove's side, so subtracting
                        // it moves the glove toward the centre: a glove resting on the left moves
                        // 0.35 right.
                        Vector3 across = Vector3.Project(fromChest, body.right);
                        want = body.up * GuardRise - body.forward * GuardTuck - across.normalized * GuardInward;
                    }

                    // The offset is kept in world space and eased at rate 22. It is then turned
                    // into the parent's local space, parent scale included, before being added to
                    // rest.
                    glove.offset = Vector3.Lerp(glove.offset, want, 1f - Mathf.Exp(-Speed * Time.deltaTime));
                    glove.pivot.localPosition = glove.rest + glove.pivot.parent.InverseTransformVector(glove.offset);

                    // The glove has moved; bend the arm after it.
                    if (glove.arm != null)
                        Reach(glove.arm);
                }
            }
        }
    }
}
