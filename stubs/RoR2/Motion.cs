// Stand-in for RoR2's input bank and rigidbody movers (not the real game): aim/move/buttons, and motors driving a Rigidbody.
using UnityEngine;

namespace RoR2;

public class InputBankTest : MonoBehaviour
{
    public struct ButtonState
    {
        public bool down;
        public bool hasPressBeenClaimed;

        // A new frame's button value; a release frees the press to be claimed again.
        public void PushState(bool newState)
        {
            hasPressBeenClaimed &= newState;
            down = newState;
        }
    }

    Vector3 _aimDirection = Vector3.forward;
    public Vector3 moveVector;
    public Transform aimOriginTransform;
    public ButtonState skill1, skill2, skill3, skill4, jump, sprint, rawSprintInput;

    // Kept unit length; a zero vector leaves the aim as it was.
    public Vector3 aimDirection
    {
        get => _aimDirection;
        set { if (value.sqrMagnitude > 1e-8f) _aimDirection = value.normalized; }
    }

    public Vector3 aimOrigin
    {
        get
        {
            if (aimOriginTransform) return aimOriginTransform.position;
            var body = GetComponent<CharacterBody>();
            return body ? body.corePosition : transform.position;
        }
    }

    public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
}

// Each physics step pulls the rigidbody's velocity toward moveVector (a velocity) at the body's acceleration.
public class RigidbodyMotor : MonoBehaviour
{
    public Rigidbody rigid;
    public Vector3 moveVector;
    public bool canTakeImpactDamage = true;

    void Awake()
    {
        if (!rigid) rigid = GetComponent<Rigidbody>();
    }

    void FixedUpdate()
    {
        if (!rigid) return;
        var body = GetComponent<CharacterBody>();
        var acceleration = body && body.acceleration > 0f ? body.acceleration : 80f;
        rigid.velocity = Vector3.MoveTowards(rigid.velocity, moveVector, acceleration * Time.fixedDeltaTime);
    }
}

// Each physics step turns the body toward aimDirection at a capped rate.
public class RigidbodyDirection : MonoBehaviour
{
    public Vector3 aimDirection = Vector3.forward;
    public float turnSpeed = 360f;
    Rigidbody rigid;

    void Awake() => rigid = GetComponent<Rigidbody>();

    void FixedUpdate()
    {
        if (aimDirection.sqrMagnitude < 1e-8f) return;
        var target = Quaternion.LookRotation(aimDirection.normalized);
        var next = Quaternion.RotateTowards(transform.rotation, target, turnSpeed * Time.fixedDeltaTime);
        if (rigid) rigid.angularVelocity = Vector3.zero;
        transform.rotation = next;
    }
}
