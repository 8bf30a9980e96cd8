/*
 * Lets a developer walk an agent across a dungeon NavMesh when its scene is opened on its own. In
 * any other setup, Start deactivates the object. Awake restricts the agent so it never uses the
 * Jump area or crosses off-mesh links by itself. Start then warps the agent to the area's spawn
 * point and shows a preview avatar. Each frame, Update moves the agent directly from keyboard
 * input relative to the camera's yaw, and LateUpdate then orbits the main camera around the moved
 * agent, pulling the camera in when geometry blocks it.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using SelroFen.Gameplay;

namespace SelroFen.Navigation
{
    /// <summary>
    /// Manual local test actor for NavMesh movement when its scene is the only one loaded.
    /// WASD/arrow keys move relative to the camera; hold the right mouse button to orbit the camera.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public sealed class DungeonNavMeshTestAgent : MonoBehaviour
    {
        [Header("Movement Test")]
        [SerializeField, Min(0f)] private float rotationSpeed = 720f;
        [SerializeField, Min(0.1f)] private float destinationSampleRadius = 2f;
        [SerializeField] private Color pathColor = new(0f, 0.9f, 1f, 1f);

        [Header("Feralis Preview")]
        [SerializeField, Min(1)] private int previewMonbudDefinitionId = 1;

        [Header("Camera Test")]
        [SerializeField, Min(1f)] private float cameraDistance = 18f;
        [SerializeField] private float cameraPivotHeight = 1.5f;
        [SerializeField, Range(20f, 100f)] private float cameraFieldOfView = 60f;
        [SerializeField, Range(10f, 80f)] private float cameraPitch = 42f;
        [SerializeField, Min(0.01f)] private float cameraSensitivity = 0.12f;
        [SerializeField, Range(0f, 80f)] private float minimumCameraPitch = 20f;
        [SerializeField, Range(10f, 89f)] private float maximumCameraPitch = 70f;
        [SerializeField, Min(0f)] private float cameraCollisionRadius = 0.25f;
        [SerializeField, Min(0.1f)] private float minimumCameraDistance = 2f;
        [SerializeField] private LayerMask cameraCollisionLayers = ~0;
        [SerializeField] private float cameraYaw;

        private NavMeshAgent agent;
        private Camera testCamera;
        private Vector3 destination;
        private bool hasDestination;
        private bool cameraCursorLocked;

        /// <summary>
        /// This is true only when exactly one scene is loaded and it is this object's scene.
        /// Loading a second scene additively makes it false, which stops movement and camera
        /// control.
        /// </summary>
        private bool ManualTestActive => SceneManager.sceneCount == 1
                                         && SceneManager.GetActiveScene() == gameObject.scene;

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            // With automatic traversal off, the agent halts at off-mesh links instead of crossing
            // them on its own.
            agent.autoTraverseOffMeshLink = false;
            int jump = NavMesh.GetAreaFromName("Jump");
            // This clears the Jump area's bit from the mask; for area index 3 that is mask &= ~8.
            // GetAreaFromName returns -1 for an unknown name, which leaves the mask unchanged.
            if (jump >= 0) agent.areaMask &= ~(1 << jump);
        }

        private void Start()
        {
            // The child named Visual is hidden even when the test ends up inactive.
            Transform authoringVisual = transform.Find("Visual");
            if (authoringVisual != null) authoringVisual.gameObject.SetActive(false);

            if (!ManualTestActive)
            {
                // Deactivating the whole object stops every callback, and OnDisable releases any
                // cursor lock.
                gameObject.SetActive(false);
                return;
            }

            agent.enabled = true;

            string sceneName = gameObject.scene.name;
            // "Area_Caverns" yields "caverns", the text after the five-character prefix in lower
            // case. Any other scene name passes an empty ID to the spawn lookup.
            string areaId = sceneName.StartsWith("Area_")
                ? sceneName.Substring(5).ToLowerInvariant()
                : string.Empty;

            // The agent is warped only if a spawn point exists and a walkable point on the allowed
            // areas lies within destinationSampleRadius of it; otherwise it stays where it was
            // placed.
            if (PlayerSpawnPoint.TryGet(areaId, out PlayerSpawnPoint spawn)
                && NavMesh.SamplePosition(spawn.transform.position, out NavMeshHit spawnHit,
                    destinationSampleRadius, agent.areaMask))
                agent.Warp(spawnHit.position);

            // An existing avatar view is reused rather than adding a second one.
            if (!TryGetComponent(out Visuals.FeralisAvatarView avatar)) avatar = gameObject.AddComponent<Visuals.FeralisAvatarView>();
            avatar.SetDefinition(previewMonbudDefinitionId);
        }

        private void Update()
        {
            // Move requires the agent to be on a NavMesh.
            if (!ManualTestActive || !agent.isOnNavMesh) return;
            // While chat has focus, both camera orbit and movement are ignored, so typed letters
            // do not steer the agent.
            if (UI.ChatService.IsTyping) return;
            UpdateCameraOrbitInput();

            Vector2 input = ReadMoveInput();
            if (input.sqrMagnitude <= 0f) return;
            // Diagonal input such as (1, 1) has a squared length of 2 and is scaled to about
            // (0.707, 0.707), so diagonal movement is not faster than straight movement.
            if (input.sqrMagnitude > 1f) input.Normalize();
            // Keyboard movement cancels any path set by TrySetDestination, so the two do not fight
            // each other.
            if (agent.hasPath) agent.ResetPath();
            Vector3 direction = CameraRelativeDirection(input);
            // The displacement is the agent's speed times the frame time; at speed 4 and 50 frames
            // per second, that is 0.08 units per frame.
            agent.Move(direction * (agent.speed * Time.deltaTime));

            // This skips a near-zero direction, for which LookRotation has no meaningful result.
            if (direction.sqrMagnitude > 0.001f)
            {
                Quaternion target = Quaternion.LookRotation(direction, Vector3.up);
                // At 720 degrees per second and 50 frames per second, the facing turns at most
                // 14.4 degrees per frame.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target,
                    rotationSpeed * Time.deltaTime);
            }
        }

        private void LateUpdate()
        {
            if (!ManualTestActive) return;
            // The camera is looked up again whenever the cached one was destroyed or disabled.
            if (testCamera == null || !testCamera.isActiveAndEnabled) testCamera = Camera.main;
            if (testCamera == null) return;

            Quaternion rotation = Quaternion.Euler(cameraPitch, cameraYaw, 0f);
            Vector3 pivot = transform.position + Vector3.up * cameraPivotHeight;
            // The camera sits opposite the view direction from the pivot; a positive pitch
            // therefore places it above and behind the agent, looking down.
            Vector3 cameraDirection = -(rotation * Vector3.forward);
            float safeDistance = ResolveCameraDistance(pivot, cameraDirection);

            testCamera.fieldOfView = cameraFieldOfView;
            // This runs in LateUpdate, after Update has moved the agent, so the camera follows the
            // agent's position for the current frame.
            testCamera.transform.SetPositionAndRotation(pivot + cameraDirection * safeDistance, rotation);
        }

        private void OnDisable() => ReleaseCameraCursor();

        /// <summary>
        /// Losing window focus releases the locked, hidden cursor.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus && cameraCursorLocked) ReleaseCameraCursor();
        }

        /// <summary>Commands a validated destination during approved local tests.</summary>
        public bool TrySetDestination(Vector3 requestedPosition)
        {
            // The requested point is snapped to the nearest allowed NavMesh point within
            // destinationSampleRadius. The method returns false if no such point exists or if the
            // agent rejects the destination; the stored destination also drives the gizmo.
            if (!NavMesh.SamplePosition(requestedPosition, out NavMeshHit hit, destinationSampleRadius,
                    agent.areaMask))
                return false;

            destination = hit.position;
            hasDestination = agent.SetDestination(destination);
            return hasDestination;
        }

        private static Vector2 ReadMoveInput()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return Vector2.zero;

            float x = 0f;
            float y = 0f;
            // Opposite keys cancel each other, so holding A and D together gives x = 0.
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) x -= 1f;
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) x += 1f;
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) y -= 1f;
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) y += 1f;
            return new Vector2(x, y);
        }

        private void UpdateCameraOrbitInput()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;

            if (mouse.rightButton.wasPressedThisFrame) CaptureCameraCursor();

            if (cameraCursorLocked && mouse.rightButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                // Yaw wraps around, so 358 plus 5 becomes 3. With sensitivity 0.12, a 100-pixel
                // drag turns the camera 12 degrees.
                cameraYaw = Mathf.Repeat(cameraYaw + delta.x * cameraSensitivity, 360f);
                // Moving the mouse up lowers the pitch, levelling the view; the result stays
                // between the minimum and maximum pitch.
                cameraPitch = Mathf.Clamp(cameraPitch - delta.y * cameraSensitivity,
                    minimumCameraPitch, maximumCameraPitch);
            }

            if (mouse.rightButton.wasReleasedThisFrame) ReleaseCameraCursor();
        }

        private Vector3 CameraRelativeDirection(Vector2 input)
        {
            // Only yaw is applied, so the camera's pitch never tilts movement; W moves along the
            // camera's horizontal forward.
            Vector3 direction = Quaternion.Euler(0f, cameraYaw, 0f) * new Vector3(input.x, 0f, input.y);
            return direction.sqrMagnitude > 1f ? direction.normalized : direction;
        }

        private float ResolveCameraDistance(Vector3 pivot, Vector3 cameraDirection)
        {
            // A collision radius of 0 turns off the obstruction check.
            if (cameraCollisionRadius <= 0f) return cameraDistance;

            bool foundObstruction = Physics.SphereCast(pivot, cameraCollisionRadius, cameraDirection,
                out RaycastHit hit, cameraDistance, cameraCollisionLayers,
                QueryTriggerInteraction.Ignore);
            if (!foundObstruction) return cameraDistance;

            // The camera is pulled in to just short of the hit point: a hit at 6 with radius 0.25
            // gives 5.75, while a hit at 1 gives 0.75, which is raised to the minimum of 2.
            return Mathf.Clamp(hit.distance - cameraCollisionRadius, minimumCameraDistance,
                cameraDistance);
        }

        private void CaptureCameraCursor()
        {
            cameraCursorLocked = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private void ReleaseCameraCursor()
        {
            cameraCursorLocked = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void OnDrawGizmosSelected()
        {
            if (!hasDestination) return;
            Gizmos.color = pathColor;
            Gizmos.DrawWireSphere(destination, 0.25f);

            var path = new NavMeshPath();
            // In edit mode, agent may not have been cached by Awake yet, so the component is
            // looked up directly.
            NavMeshAgent authoringAgent = agent != null ? agent : GetComponent<NavMeshAgent>();
            // The path is recalculated on each draw and traced corner to corner.
            if (authoringAgent != null && authoringAgent.isOnNavMesh
                                      && authoringAgent.CalculatePath(destination, path))
                for (int i = 1; i < path.corners.Length; i++)
                    Gizmos.DrawLine(path.corners[i - 1], path.corners[i]);
        }
    }
}
