/*
 * Animates looping figures and sets the camera and lighting for a login backdrop.
 * FamilyBackdropActor takes over an Animator: on the first sample it saves the Animator's settings
 * and local transform, detaches its controller, and plays one clip through a manually evaluated
 * PlayableGraph driven by unscaled time. Release destroys the graph and restores everything it
 * saved. FamilyBackdropStage keeps its cameras off until Present points the login camera at a
 * render texture, adapts the field of view to the texture's aspect, and sways the camera while
 * presenting. ApplyLighting writes trilight ambient and linear fog into the global RenderSettings.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace SelroFen.UI
{
    /// Plays the clip through the instance's own animation graph, sampled by hand
    /// rather than through Animator.Play().
    [DisallowMultipleComponent]
    public sealed class FamilyBackdropActor : MonoBehaviour
    {
        public Animator animator;
        public AnimationClip clip;
        /// <summary>
        /// Speed multiplies elapsed time, and phase shifts the start by a fraction of the clip
        /// length.
        /// </summary>
        [Range(.1f, 2f)] public float speed = 1f;
        [Range(0f, 1f)] public float phase;

        PlayableGraph _graph;
        AnimationClipPlayable _playable;
        /// <summary>
        /// Captured from the Animator when the graph is created and written back by Release. The
        /// transform values are also reapplied after every evaluation.
        /// </summary>
        Vector3 _position;
        Vector3 _scale;
        Quaternion _rotation;
        /// <summary>
        /// Accumulated unscaled playback time. OnEnable does not reset it; it only samples time
        /// zero once.
        /// </summary>
        double _time;
        RuntimeAnimatorController _controller;
        bool _rootMotion, _fireEvents, _enabled;
        AnimatorCullingMode _culling;

        void OnEnable() { if (Application.isPlaying && !Application.isBatchMode) Sample(0); }
        void Update()
        {
            if (!Application.isPlaying || Application.isBatchMode) return;
            _time += Time.unscaledDeltaTime;
            Sample(_time);
        }

        public void Sample(double time)
        {
            if (animator == null || clip == null) return;
            // Setup runs only when no valid graph exists, so after Release the next Sample
            // captures the Animator's state again.
            if (!_graph.IsValid())
            {
                _position = animator.transform.localPosition;
                _rotation = animator.transform.localRotation;
                _scale = animator.transform.localScale;
                _controller = animator.runtimeAnimatorController;
                _rootMotion = animator.applyRootMotion;
                _fireEvents = animator.fireEvents;
                _enabled = animator.enabled;
                _culling = animator.cullingMode;
                // With no controller and no root motion, the Animator's own state machine does not
                // drive the figure. AlwaysAnimate keeps it evaluating when off screen, and Rebind
                // reinitialises bindings after these changes.
                animator.runtimeAnimatorController = null;
                animator.applyRootMotion = false;
                animator.fireEvents = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.enabled = true; animator.Rebind();
                _graph = PlayableGraph.Create("Family backdrop: " + name);
                // In manual mode the graph advances only through SetTime followed by Evaluate.
                _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                _playable = AnimationClipPlayable.Create(_graph, clip);
                _playable.SetApplyFootIK(false); _playable.SetApplyPlayableIK(false);
                var output = AnimationPlayableOutput.Create(_graph, "Portrait", animator);
                output.SetSourcePlayable(_playable);
                _graph.Play();
            }
            // Clip length is floored at 0.01 s to avoid a modulo by zero. For a 2 s clip with
            // speed 1, phase .25 and time 3, the result is (3 + 0.5) % 2 = 1.5 s.
            double duration = Math.Max(.01, clip.length);
            _playable.SetTime((time * speed + phase * duration) % duration);
            _graph.Evaluate();
            // Restores the saved local pose after each evaluation, so clip curves on the
            // Animator's own transform never move the figure.
            animator.transform.SetLocalPositionAndRotation(_position, _rotation);
            animator.transform.localScale = _scale;
        }
        public void Release()
        {
            // Returns early without a graph, so OnDisable followed by OnDestroy restores only
            // once.
            if (!_graph.IsValid()) return;
            _graph.Destroy();
            // If the Animator is gone, the graph is still destroyed but nothing is restored.
            if (animator == null) return;
            animator.runtimeAnimatorController = _controller;
            animator.applyRootMotion = _rootMotion; animator.fireEvents = _fireEvents;
            animator.cullingMode = _culling; animator.enabled = _enabled;
            animator.transform.SetLocalPositionAndRotation(_position, _rotation);
            animator.transform.localScale = _scale;
        }
        void OnDisable() => Release();
        void OnDestroy() => Release();
    }

    /// Framing and lighting for the shared family login composition. The camera sway
    /// is a long, subtle advance driven by unscaled time.
    public sealed class FamilyBackdropStage : MonoBehaviour
    {
        public string family;
        public Camera loginCamera, portraitCamera;
        public Light sun;
        /// <summary>
        /// Horizontal sway amplitude in local units; the vertical amplitude is a quarter of it.
        /// </summary>
        [Range(0f, .5f)] public float cameraSway = .12f;
        public Color sky = new Color(.65f, .82f, .93f);
        public Color ambientSky = new Color(.6f, .7f, .8f);
        public Color ambientEquator = new Color(.5f, .55f, .5f);
        public Color ambientGround = new Color(.3f, .32f, .27f);

        Vector3 _cameraPosition;
        float _fov;
        bool _presenting, _cameraCached;
        double _elapsed;

        void Awake()
        {
            // Batch mode runs no render pipeline.
            if (Application.isBatchMode) { gameObject.SetActive(false); return; }
            // Both cameras start disabled. Only Present turns the login camera on, and the
            // portrait camera is not touched elsewhere here.
            if (loginCamera != null) loginCamera.enabled = false;
            if (portraitCamera != null) portraitCamera.enabled = false;
        }
        public void Present(RenderTexture texture)
        {
            // Base position and field of view are cached on the first Present only, so later
            // presentations start from the unswayed, unwidened values. It requires a non-null
            // loginCamera and texture.
            if (!_cameraCached) { _cameraPosition = loginCamera.transform.localPosition; _fov = loginCamera.fieldOfView; _cameraCached = true; }
            _presenting = true;
            loginCamera.targetTexture = texture;
            // For example, a 60° base on a 4:3 texture gives a factor of 1.333 and tan 30° × 1.333
            // = 0.770, so the FOV becomes 2 × 37.6° = 75.2°. At 16:9 or wider the factor is 1 and
            // the FOV is unchanged.
            loginCamera.aspect = (float)texture.width / texture.height;
            // Vertical FOV is calibrated for 16:9. A narrower frame widens the vertical FOV
            // rather than trimming the sides of every figurine.
            loginCamera.fieldOfView = 2f * Mathf.Atan(Mathf.Tan(_fov * Mathf.Deg2Rad / 2f) *
                                                      Mathf.Max(1f, 1.7777778f / loginCamera.aspect)) * Mathf.Rad2Deg;
            loginCamera.enabled = true;
        }
        public void StopPresentation()
        {
            _presenting = false;
            if (loginCamera == null) return;
            loginCamera.enabled = false;
            // No camera is left drawing into a released texture.
            loginCamera.targetTexture = null;
        }
        void LateUpdate()
        {
            if (!_presenting) return;
            // Elapsed time grows only while presenting and is never reset, so the sway resumes
            // where it stopped. The horizontal sine repeats about every 34.9 s and the vertical
            // every 49.9 s, with no depth change.
            _elapsed += Time.unscaledDeltaTime;
            float t = (float)_elapsed * .18f;
            loginCamera.transform.localPosition = _cameraPosition + new Vector3(Mathf.Sin(t) * cameraSway,
                Mathf.Sin(t * .7f) * cameraSway * .25f, 0);
        }
        public void ApplyLighting()
        {
            // These are global settings and apply to the whole scene until something else
            // overwrites them. Fog uses the sky colour and runs linearly from 22 to 48 units.
            RenderSettings.sun = sun;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = ambientSky;
            RenderSettings.ambientEquatorColor = ambientEquator;
            RenderSettings.ambientGroundColor = ambientGround;
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = sky; RenderSettings.fogStartDistance = 22; RenderSettings.fogEndDistance = 48;
        }
    }
}
