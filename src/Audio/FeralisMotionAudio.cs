/*
 * Plays a creature's footstep, attack, impact and foley sounds, attached to its transform.
 * Configure derives a size class, stride length and attack sound from the definition, and Update
 * reads the model's visual state each frame to time steps, delayed strikes and repeating eat or
 * activity sounds. Every sound is gated by CanPlay: visible, not suspended and within 24 units as
 * judged by the audio service.
 */
using SelroFen.Visuals;
using UnityEngine;

namespace SelroFen.Audio
{
    public sealed class FeralisMotionAudio : MonoBehaviour
    {
        FeralisModel3DAnimator _model;
        string _size = "Medium", _attack = "Bite", _activity;
        bool _visible = true;
        Vector3 _position;
        float _travel, _stride = .8f, _nextStep, _nextActivity, _strikeAt;
        bool _suspended, _strikePending;

        public void Configure(FeralisDefinition definition, FeralisModel3DAnimator model)
        {
            Stop();
            _model = model;
            _position = transform.position;
            // Example: body height 1.2 at scale 1 gives "Medium" and a stride of 0.72; height 0.5
            // gives "Small" and a stride clamped from 0.3 to 0.35.
            float height = definition.combatBodyHeight * transform.lossyScale.y;
            _size = height < .9f ? "Small" : height > 1.8f ? "Large" : "Medium";
            _stride = Mathf.Clamp(height * .6f, .35f, 1.3f);
            _attack = definition.familyName switch
            {
                "Deer" or "Boar" or "Moose" => "Horn",
                "Bear" => "Paw",
                "Rabbit" => "Kick",
                "Tiger" or "Cougar" => "Claw",
                _ => "Bite"
            };
            _visible = true;
            _suspended = false;
        }
        public void SetVisible(bool value)
        {
            _visible = value;
            if (!value)
                Stop();
        }
        public void Suspend(bool value)
        {
            _suspended = value;
            _position = transform.position;
            if (value)
                Stop();
        }
        /// <summary>
        /// The whoosh plays at once and the strike at 70% of the duration, e.g. 0.7 s for 1 s. A
        /// matching motion name replaces _attack until the next Configure; unmatched names keep the
        /// current one.
        /// </summary>
        public void Attack(float seconds, string motion)
        {
            if (!CanPlay)
                return;
            _activity = null;
            if (!string.IsNullOrEmpty(motion))
            {
                string lower = motion.ToLowerInvariant();
                if (lower.Contains("bite")) _attack = "Bite";
                else if (lower.Contains("claw") || lower.Contains("paw")) _attack = "Claw";
                else if (lower.Contains("kick")) _attack = "Kick";
            }
            FeralisAudioService.Follow("Combat_Whoosh_" + _size, transform, .45f);
            _strikeAt = Time.time + seconds * .7f;
            _strikePending = true;
        }
        public void Hit()
        {
            if (CanPlay)
                FeralisAudioService.Follow("Combat_Impact_" + _size, transform, 1f);
        }
        public void Activity(FeralisActivityType activity)
        {
            // Call maps to null, so no activity foley is played for it.
            _activity = activity == FeralisActivityType.Call ? null : activity.ToString();
            _nextActivity = 0f;
        }
        bool CanPlay => Application.isPlaying && !Application.isBatchMode && _visible && !_suspended
            && FeralisAudioService.Instance && FeralisAudioService.Instance.InRange(transform.position, 24f);
        void Update()
        {
            // _position updates even when nothing plays, so a frame of silence does not build up a
            // large delta.
            Vector3 delta = transform.position - _position;
            _position = transform.position;
            if (!CanPlay || !_model || !_model.isActiveAndEnabled)
            {
                _travel = 0f;
                _strikePending = false;
                return;
            }
            // Drops the pending strike if the animation leaves Attack before it lands.
            if (_strikePending && _model.State != FeralisVisualState.Attack)
                _strikePending = false;
            if (_strikePending && Time.time >= _strikeAt)
            {
                _strikePending = false;
                FeralisAudioService.Follow("Combat_" + _attack + "_" + _size, transform, .55f);
            }
            // Eating and activity foley share one timer: every 1.3 s while eating, every 1.6 s
            // during an activity.
            if (_model.State == FeralisVisualState.Eating && Time.time >= _nextActivity)
            {
                _nextActivity = Time.time + 1.3f;
                FeralisAudioService.Follow("Foley_Eat", transform, .6f);
            }
            else if (_model.State == FeralisVisualState.Activity && _activity != null && Time.time >= _nextActivity)
            {
                _nextActivity = Time.time + 1.6f;
                FeralisAudioService.Follow("Foley_" + _activity, transform, .45f);
            }
            if (_model.State != FeralisVisualState.Walk && _model.State != FeralisVisualState.Run)
            {
                _travel = 0f;
                return;
            }
            float traveled = Vector3.ProjectOnPlane(delta, Vector3.up).magnitude;
            // A jump over 3 units in one frame counts as a teleport and near-zero motion as
            // standing still; both restart stride counting.
            if (traveled > 3f || traveled < .0001f)
            {
                _travel = 0f;
                return;
            }
            _travel += traveled;
            // A step needs a full stride of travel and at least 0.16 s since the last step.
            if (_travel < _stride || Time.time < _nextStep)
                return;
            _travel = 0f;
            _nextStep = Time.time + .16f;
            FeralisAudioService.Follow("Step_" + FeralisFootstepSurface.At(transform.position) + "_" + _size, transform, .45f);
        }
        void Stop()
        {
            _strikePending = false;
            _travel = 0f;
            _activity = null;
            // Also cuts any sound still attached to this transform.
            FeralisAudioService.StopAttached(transform);
        }
        void OnDisable() => Stop();
    }
}
