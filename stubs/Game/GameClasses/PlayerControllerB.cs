// Stand-in for the game's player controller: a player with a CharacterController, camera and helmet light;
// the local one walks by the level's timeline, remote ones take the poses their peers send.
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool inSpecialInteractAnimation;
        public bool isClimbingLadder;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Light helmetLight;
        public Vector3 serverPlayerPosition;
        public bool teleportedLastFrame;

        /// <summary>Walk input of this frame relative to the heading (x right, z forward), set by the host runner.</summary>
        public Vector3 walkInput;

        private float targetYRot;
        private float fallSpeed;

        private const float WalkSpeed = 4f;
        private const float Gravity = 9.81f;

        private void Awake()
        {
            thisController = GetComponent<CharacterController>();
            if (thisController == null) thisController = gameObject.AddComponent<CharacterController>();
            var cam = new GameObject("PlayerCamera");
            cam.transform.SetParent(transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            gameplayCamera = cam.AddComponent<Camera>();
            var lamp = new GameObject("HelmetLight");
            lamp.transform.SetParent(cam.transform, false);
            helmetLight = lamp.AddComponent<Light>();
        }

        public void ResetFallGravity()
        {
            fallSpeed = 0f;
        }

        /// <summary>Puts the player at a pose received from its peer.</summary>
        public void SetRemotePose(Vector3 position, float yaw)
        {
            transform.position = position;
            serverPlayerPosition = position;
            targetYRot = yaw;
        }

        public float Yaw => targetYRot;

        /// <summary>Turns the heading the game keeps (targetYRot) by the given degrees.</summary>
        public void Turn(float degrees)
        {
            targetYRot = (targetYRot + degrees) % 360f;
        }

        private void Update()
        {
            transform.localEulerAngles = new Vector3(0f, targetYRot, 0f);
            if (StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController != this || isPlayerDead) return;
            teleportedLastFrame = false;
            float dt = Time.deltaTime;
            Vector3 step = transform.rotation * walkInput * (WalkSpeed * dt);
            fallSpeed -= Gravity * dt;
            thisController.Move(new Vector3(step.x, fallSpeed * dt, step.z));
            if (thisController.isGrounded) fallSpeed = 0f;
            serverPlayerPosition = transform.position;
        }
    }
}
