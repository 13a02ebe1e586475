/*
 * Rigidbody-driven first-person controller for curved or flat lunar gravity. Update samples input
 * and stores move, sprint, yaw and jump time, but only while focused, enabled and holding the
 * cursor; otherwise it clears them. It also pitches the view pivot. FixedUpdate levels the body
 * against gravity and applies the stored yaw. It then reads the support contact gathered by the
 * collision callbacks after the previous step, and either performs a buffered jump or applies a
 * traction force capped by a friction budget. Equal and opposite impulses and forces go to
 * non-kinematic support bodies. The capsule's frictionless material leaves this traction force as
 * the player's only ground grip.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace MissionMoon
{
    [DefaultExecutionOrder(-90)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody), typeof(CapsuleCollider), typeof(MoonGravityBody))]
    [AddComponentMenu("Mission Moon/Moon Player Controller")]
    public sealed class MoonPlayerController : MonoBehaviour
    {
        [Header("View")]
        [SerializeField, Min(0f), Tooltip("Degrees per mouse pixel. Do not multiply mouse delta by deltaTime.")]
        private float mouseSensitivity = 0.12f;
        [SerializeField, Min(0f)] private float legacyMouseSensitivity = 2f;
        /// <summary>
        /// Degrees per second at full stick deflection; ReadInput scales it by Time.deltaTime.
        /// </summary>
        [SerializeField, Min(0f)] private float gamepadLookSpeed = 120f;
        [SerializeField, Range(10f, 89f)] private float pitchLimit = 85f;
        [SerializeField] private bool lockCursorOnStart = true;
        [SerializeField] private Transform viewPivot;

        [Header("Surface locomotion (m/s)")]
        [SerializeField, Min(0f)] private float walkSpeed = 1.8f;
        [SerializeField, Min(0f)] private float sprintSpeed = 3.0f;
        /// <summary>
        /// The friction budget is this coefficient times gravity's pressing component: on level
        /// ground with g = 1.62 and 0.9, traction can supply at most 1.458 m/s².
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Physical traction coefficient when ground assist is off, or on slopes too steep to walk. Not a universal measured constant for lunar dust.")]
        private float tractionCoefficient = 0.9f;
        /// <summary>
        /// Compared as a cosine against the dot of the ground normal with Up: at 45° the threshold
        /// is about 0.707.
        /// </summary>
        [SerializeField, Range(0f, 80f)] private float maxWalkableSlope = 45f;
        [SerializeField] private LayerMask groundLayers = ~0;

        [Header("Ground response (gameplay assist)")]
        [SerializeField, Tooltip("Stronger ground control for a little momentum without the ice effect. Walkable contact only; never adds air control or damping.")]
        private bool assistedGroundMovement = true;
        [SerializeField, Min(0f), Tooltip("Acceleration and steering on walkable ground, in m/s squared.")]
        private float groundAcceleration = 8f;
        [SerializeField, Min(0f), Tooltip("Braking and initial direction reversal on walkable ground, in m/s squared. 12 leaves a short, non-instant stop.")]
        private float groundBraking = 12f;

        [Header("Jump")]
        [SerializeField, Min(0f), Tooltip("Takeoff speed relative to the support. 2.4 m/s gives about 1.78 m height and 2.96 s flight on level ground at g = 1.62.")]
        private float jumpTakeoffSpeed = 2.4f;
        [SerializeField, Range(0f, 0.3f), Tooltip("Buffer a fresh jump press until the next actual contact. No mid-air or coyote jumps.")]
        private float jumpBufferSeconds = 0.12f;

        public Vector3 GroundNormal { get; private set; } = Vector3.up;
        public Vector3 Up { get; private set; } = Vector3.up;
        public bool IsGrounded { get; private set; }
        public bool IsOnWalkableGround { get; private set; }
        public bool ControlEnabled => controlEnabled;
        public Vector3 Velocity => body != null ? body.linearVelocity : Vector3.zero;

        private Rigidbody body;
        private CapsuleCollider capsule;
        private MoonGravityBody gravityBody;
        private PhysicsMaterial frictionlessMaterial;
        /// <summary>
        /// Restored to the capsule in OnDestroy, provided the frictionless material is still the
        /// one assigned.
        /// </summary>
        private PhysicsMaterial previousMaterial;
        private Quaternion initialViewRotation = Quaternion.identity;
        private bool controlEnabled = true;
        private bool cursorCaptured;
        private bool hasFocus = true;

        private Vector2 moveInput;
        private bool sprintHeld;
        /// <summary>
        /// Look yaw collects over rendered frames and is spent once per FixedUpdate, so the body
        /// turns through MoveRotation rather than by setting its transform.
        /// </summary>
        private float pendingYaw;
        private float pitch;
        private float jumpPressedAt = float.NegativeInfinity;
        /// <summary>
        /// Set just after a jump so that contacts still touching during takeoff cannot mark the
        /// player grounded again.
        /// </summary>
        private float ignoreSupportUntil = float.NegativeInfinity;

        /// <summary>
        /// The pending fields hold the flattest qualifying contact seen since the last FixedUpdate;
        /// that FixedUpdate consumes it and then clears it.
        /// </summary>
        private bool hasPendingSupport;
        private float bestSupportDot;
        private Vector3 pendingNormal;
        private Vector3 pendingPoint;
        private Rigidbody pendingBody;

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            gravityBody = GetComponent<MoonGravityBody>();
            // Physics never rotates the body itself; orientation changes only through MoveRotation
            // in FixedUpdate.
            body.constraints = RigidbodyConstraints.FreezeRotation;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.solverIterations = Mathf.Max(12, body.solverIterations);
            body.solverVelocityIterations = Mathf.Max(4, body.solverVelocityIterations);

            previousMaterial = capsule.sharedMaterial;
            // Minimum combine makes each contact's friction and bounce the lower of the two
            // materials, here zero, so solver friction does not fight the traction force.
            frictionlessMaterial = new PhysicsMaterial("Moon Player - motor contact")
            {
                staticFriction = 0f,
                dynamicFriction = 0f,
                bounciness = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounceCombine = PhysicsMaterialCombine.Minimum,
                hideFlags = HideFlags.DontSave
            };
            capsule.sharedMaterial = frictionlessMaterial;

            if (viewPivot == null)
            {
                Camera camera = GetComponentInChildren<Camera>(true);
                if (camera != null)
                {
                    viewPivot = camera.transform;
                }
            }

            if (viewPivot != null)
            {
                initialViewRotation = viewPivot.localRotation;
            }

            // Speeds, the capsule size and the jump figures all assume one unit equals one metre,
            // which a scaled hierarchy would break.
            if ((transform.lossyScale - Vector3.one).sqrMagnitude > 0.001f)
            {
                Debug.LogWarning("MoonPlayer: keep the player and its parents at scale (1,1,1). One unit must be one metre.", this);
            }
        }

        private void Start()
        {
            hasFocus = Application.isFocused;
            if (lockCursorOnStart && hasFocus && controlEnabled)
            {
                SetCursorCaptured(true);
            }
        }

        public void SetControlEnabled(bool enabled)
        {
            controlEnabled = enabled;
            ClearInput();
            // The cursor is captured again only when control is on, lockCursorOnStart is set and
            // the application has focus.
            SetCursorCaptured(enabled && lockCursorOnStart && hasFocus);
        }

        private void Update()
        {
            InputSample input = ReadInput();

            // Clearing every ignored frame keeps stale moves, yaw and jump presses from firing
            // once control returns.
            if (!hasFocus || !controlEnabled)
            {
                ClearInput();
                return;
            }

            // Escape or gamepad Start releases a captured cursor, as does anything else that
            // unlocks it; that frame's input is dropped.
            if (cursorCaptured && (Cursor.lockState != CursorLockMode.Locked || input.releaseCursor))
            {
                SetCursorCaptured(false);
                ClearInput();
                return;
            }

            // While released, a click or Start only recaptures the cursor; the same press does not
            // also count as gameplay input.
            if (!cursorCaptured)
            {
                ClearInput();
                if (input.captureCursor)
                {
                    SetCursorCaptured(true);
                }
                return;
            }

            // Clamping keeps diagonals from being faster: keys giving (1, 1), length 1.414, are
            // scaled to about (0.707, 0.707).
            moveInput = Vector2.ClampMagnitude(input.move, 1f);
            sprintHeld = input.sprint;
            pendingYaw += input.look.x;
            // Mouse-up is a positive y delta, while a positive Euler x pitches down, so the delta
            // is subtracted.
            pitch = Mathf.Clamp(pitch - input.look.y, -pitchLimit, pitchLimit);
            if (viewPivot != null)
            {
                // Pitch goes on the pivot relative to its starting rotation; yaw goes on the body,
                // so the body itself never tilts forward.
                viewPivot.localRotation = initialViewRotation * Quaternion.Euler(pitch, 0f, 0f);
            }

            if (input.jump)
            {
                jumpPressedAt = Time.time;
            }
        }

        private void FixedUpdate()
        {
            // Sampled again at the current centre of mass rather than read from
            // CurrentAcceleration, so Up matches this step's position.
            Vector3 acceleration = gravityBody.GetAcceleration(body.worldCenterOfMass);
            // Up points against gravity; with near-zero gravity the body keeps its present up.
            Up = acceleration.sqrMagnitude > 0.000001f
                ? -acceleration.normalized
                : body.rotation * Vector3.up;

            // FromToRotation tilts the body's up onto Up by the smallest rotation, keeping its
            // heading, and the stored yaw then turns it about Up.
            Quaternion levelled = Quaternion.FromToRotation(body.rotation * Vector3.up, Up) * body.rotation;
            Quaternion updatedRotation = Quaternion.AngleAxis(pendingYaw, Up) * levelled;
            pendingYaw = 0f;
            body.MoveRotation(updatedRotation);

            // The support fields were filled by collision callbacks after the previous physics
            // step, so grounding lags contact by one step.
            IsGrounded = hasPendingSupport && Time.fixedTime >= ignoreSupportUntil;
            GroundNormal = IsGrounded ? pendingNormal : Up;
            // Point and body are copied before ClearSupport nulls the pending body.
            Vector3 supportPoint = pendingPoint;
            Rigidbody supportBody = pendingBody;
            IsOnWalkableGround = IsGrounded && Vector3.Dot(GroundNormal, Up) >= Mathf.Cos(maxWalkableSlope * Mathf.Deg2Rad);
            ClearSupport();

            if (!IsGrounded)
            {
                return;
            }

            // Velocities are measured relative to the support at the contact point, so standing on
            // a moving or spinning platform counts as rest.
            Vector3 supportVelocity = supportBody != null
                ? supportBody.GetPointVelocity(supportPoint)
                : Vector3.zero;

            if (controlEnabled && cursorCaptured && IsOnWalkableGround &&
                Time.fixedTime - jumpPressedAt <= jumpBufferSeconds && jumpTakeoffSpeed > 0f)
            {
                // Only the shortfall is added: moving up at 0.5 m/s relative to the support with a
                // takeoff speed of 2.4 adds 1.9, and an upward speed of 2.4 or more adds nothing.
                float currentUpward = Vector3.Dot(body.linearVelocity - supportVelocity, Up);
                float impulseSpeed = Mathf.Max(0f, jumpTakeoffSpeed - currentUpward);
                // An impulse of mass times the speed change applies that change in one step.
                Vector3 impulse = Up * impulseSpeed * body.mass;
                body.AddForce(impulse, ForceMode.Impulse);
                if (supportBody != null && !supportBody.isKinematic)
                {
                    supportBody.AddForceAtPosition(-impulse, supportPoint, ForceMode.Impulse);
                }

                jumpPressedAt = float.NegativeInfinity;
                // The support test and contact collection both skip the next 0.15 s of simulation
                // time.
                ignoreSupportUntil = Time.fixedTime + 0.15f;
                IsGrounded = IsOnWalkableGround = false;
                return;
            }

            Vector3 relativeVelocity = body.linearVelocity - supportVelocity;
            Vector3 surfaceVelocity = Vector3.ProjectOnPlane(relativeVelocity, GroundNormal);
            Vector3 forward = Vector3.ProjectOnPlane(updatedRotation * Vector3.forward, GroundNormal).normalized;
            // The cross product of the normal and forward gives the rightward tangent in Unity's
            // left-handed axes, matching positive move.x.
            Vector3 side = Vector3.Cross(GroundNormal, forward).normalized;

            Vector3 desired = Vector3.zero;
            if (controlEnabled && cursorCaptured && IsOnWalkableGround)
            {
                desired = (forward * moveInput.y + side * moveInput.x) *
                    (sprintHeld ? sprintSpeed : walkSpeed);
            }

            // Subtracting this along-slope part of gravity lets traction hold the player still on
            // a slope, within the budget.
            Vector3 gravityAlongSlope = Vector3.ProjectOnPlane(acceleration, GroundNormal);
            // Only gravity pressing into the surface gives grip; on an overhanging contact it is
            // zero and no traction applies.
            float normalAcceleration = Mathf.Max(0f, -Vector3.Dot(acceleration, GroundNormal));
            float friction = Mathf.Max(0f, tractionCoefficient) * normalAcceleration;
            // On walkable ground the assist replaces the physical budget with fixed values:
            // braking when there is no input, when input opposes motion, or when moving faster
            // than desired, and accelerating otherwise.
            if (assistedGroundMovement && IsOnWalkableGround && normalAcceleration > 0.0001f)
            {
                float desiredSqr = desired.sqrMagnitude;
                bool braking = desiredSqr < 0.0001f ||
                    Vector3.Dot(desired, surfaceVelocity) < 0f ||
                    surfaceVelocity.sqrMagnitude > desiredSqr + 0.0001f;
                friction = Mathf.Max(0f, braking ? groundBraking : groundAcceleration);
            }

            // The request is the velocity error closed in one step: starting at rest with 1.8 m/s
            // desired and a 0.02 s step, it asks for 90 m/s², clamped to 8, so walking speed
            // arrives after about 0.225 s.
            Vector3 requested = Vector3.ClampMagnitude(
                (desired - surfaceVelocity) / Time.fixedDeltaTime - gravityAlongSlope,
                friction);
            Vector3 traction = requested * body.mass;
            body.AddForce(traction, ForceMode.Force);
            if (supportBody != null && !supportBody.isKinematic)
            {
                supportBody.AddForceAtPosition(-traction, supportPoint, ForceMode.Force);
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            CollectSupport(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            CollectSupport(collision);
        }

        private void CollectSupport(Collision collision)
        {
            if (Time.fixedTime < ignoreSupportUntil)
            {
                return;
            }

            // Shifting 1 by the layer index gives that layer's bit; contacts on layers outside the
            // mask are ignored.
            if ((groundLayers.value & (1 << collision.gameObject.layer)) == 0)
            {
                return;
            }

            for (int i = 0; i < collision.contactCount; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                float dot = Vector3.Dot(contact.normal, Up);
                // Contacts whose normal is within about 84° of Up pass the 0.1 test, which drops
                // walls and ceilings; the separation test drops contacts more than 0.035 m apart.
                if (dot <= 0.1f || contact.separation > 0.035f)
                {
                    continue;
                }

                // The highest dot, the flattest contact, wins across every collision reported
                // during the step.
                if (!hasPendingSupport || dot > bestSupportDot)
                {
                    hasPendingSupport = true;
                    bestSupportDot = dot;
                    pendingNormal = contact.normal;
                    pendingPoint = contact.point;
                    pendingBody = collision.rigidbody;
                }
            }
        }

        private void ClearSupport()
        {
            hasPendingSupport = false;
            // The pending normal and point remain stale, but hasPendingSupport being false keeps
            // them from being used.
            bestSupportDot = 0f;
            pendingBody = null;
        }

        private void ClearInput()
        {
            moveInput = Vector2.zero;
            sprintHeld = false;
            pendingYaw = 0f;
            // Negative infinity makes the jump-buffer time difference infinite, so no buffered
            // jump can fire.
            jumpPressedAt = float.NegativeInfinity;
        }

        private void SetCursorCaptured(bool captured)
        {
            cursorCaptured = captured;
            Cursor.lockState = captured ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !captured;
        }

        private void OnApplicationFocus(bool focused)
        {
            hasFocus = focused;
            if (!focused)
            {
                ClearInput();
                if (cursorCaptured)
                {
                    SetCursorCaptured(false);
                }
            }
        }

        private void OnDisable()
        {
            ClearInput();
            ClearSupport();
            IsGrounded = IsOnWalkableGround = false;
            if (cursorCaptured)
            {
                SetCursorCaptured(false);
            }
        }

        private void OnDestroy()
        {
            // Checking for the frictionless material avoids overwriting a material something else
            // has since assigned.
            if (capsule != null && capsule.sharedMaterial == frictionlessMaterial)
            {
                capsule.sharedMaterial = previousMaterial;
            }

            if (frictionlessMaterial != null)
            {
                Destroy(frictionlessMaterial);
            }
        }

        private void Reset()
        {
            // Editor defaults for a newly added or reset component: a 140 kg body without built-in
            // gravity or damping.
            Rigidbody playerBody = GetComponent<Rigidbody>();
            if (playerBody != null)
            {
                playerBody.mass = 140f;
                playerBody.useGravity = false;
                playerBody.linearDamping = playerBody.angularDamping = 0f;
                playerBody.constraints = RigidbodyConstraints.FreezeRotation;
                playerBody.interpolation = RigidbodyInterpolation.Interpolate;
                playerBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }

            CapsuleCollider playerCapsule = GetComponent<CapsuleCollider>();
            if (playerCapsule != null)
            {
                // Direction 1 is the Y axis; a centre at half the 1.9 m height puts the capsule's
                // bottom at the object's origin.
                playerCapsule.direction = 1;
                playerCapsule.height = 1.9f;
                playerCapsule.radius = 0.32f;
                playerCapsule.center = new Vector3(0f, 0.95f, 0f);
            }

            Camera camera = GetComponentInChildren<Camera>(true);
            if (camera != null)
            {
                viewPivot = camera.transform;
            }
        }

        private InputSample ReadInput()
        {
            InputSample input = default;

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Opposing keys cancel: holding D and A together gives 0.
                input.move.x =
                    (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1f : 0f) -
                    (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1f : 0f);
                input.move.y =
                    (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1f : 0f) -
                    (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1f : 0f);
                input.jump = keyboard.spaceKey.wasPressedThisFrame;
                input.sprint = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                input.releaseCursor = keyboard.escapeKey.wasPressedThisFrame;
            }

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                input.look = mouse.delta.ReadValue() * mouseSensitivity;
                input.captureCursor = mouse.leftButton.wasPressedThisFrame;
            }

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null)
            {
                Vector2 stick = gamepad.leftStick.ReadValue();
                // The stick replaces keyboard movement only when it is pushed further, so a
                // resting stick does not cancel keys.
                if (stick.sqrMagnitude > input.move.sqrMagnitude)
                {
                    input.move = stick;
                }
                // Mouse delta is a distance, so it is not scaled by time; stick deflection is a
                // rate, so it is multiplied by Time.deltaTime.
                input.look += gamepad.rightStick.ReadValue() * (gamepadLookSpeed * Time.deltaTime);
                input.jump |= gamepad.buttonSouth.wasPressedThisFrame;
                input.sprint |= gamepad.leftStickButton.isPressed;
                input.releaseCursor |= gamepad.startButton.wasPressedThisFrame;
                // Start both releases and captures, and Update checks release first while
                // captured, so Start toggles capture.
                input.captureCursor |= gamepad.startButton.wasPressedThisFrame;
            }

            return input;
        }

        /// <summary>
        /// One frame's combined keyboard, mouse and gamepad reading, filled fresh by ReadInput and
        /// never stored.
        /// </summary>
        private struct InputSample
        {
            public Vector2 move;
            public Vector2 look;
            public bool jump;
            public bool sprint;
            public bool releaseCursor;
            public bool captureCursor;
        }
    }
}
