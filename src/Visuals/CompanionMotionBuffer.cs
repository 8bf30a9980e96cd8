/*
 * Keeps up to 32 timestamped movement samples and plays them back a set delay behind the current
 * time. Push appends samples and resets the history on large jumps. Evaluate interpolates between
 * the two samples that surround the delayed time and discards older samples as it goes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Visuals
{
    public sealed class CompanionMotionBuffer
    {
        public struct Sample { public float Time; public Vector3 Position, Direction; public bool Moving, Running; }
        private readonly List<Sample> _samples = new List<Sample>(32);
        public int Count => _samples.Count;
        public void Clear() => _samples.Clear();

        public bool Push(Sample sample)
        {
            // A jump of 8 units or more (64 squared) counts as a teleport and clears the history,
            // so playback never slides across the gap; the first sample counts as one too.
            var teleported = _samples.Count == 0 || Vector3.SqrMagnitude(sample.Position - _samples[_samples.Count - 1].Position) >= 64f;
            if (teleported) _samples.Clear();
            // A sample that is no newer than the last one replaces it, which keeps sample times
            // strictly increasing.
            if (_samples.Count > 0 && sample.Time <= _samples[_samples.Count - 1].Time) _samples[_samples.Count - 1] = sample; else _samples.Add(sample);
            if (_samples.Count > 32) _samples.RemoveAt(0);
            return teleported;
        }

        public Sample Evaluate(float now, float delay)
        {
            if (_samples.Count == 0) return default;
            // A negative delay acts as zero. Samples are then dropped until the second one is
            // after the render time, and at least two are always kept.
            var renderTime = now - Mathf.Max(0, delay);
            while (_samples.Count > 2 && _samples[1].Time <= renderTime) _samples.RemoveAt(0);
            var first = _samples[0];
            if (renderTime < first.Time) { first.Moving = false; return first; }
            var last = _samples[_samples.Count - 1];
            if (_samples.Count == 1 || renderTime >= last.Time) { last.Moving = false; return last; }
            var next = _samples[1];
            // Samples at 1.0 and 1.2, with now 1.35 and delay 0.2, give a render time of 1.15 and
            // t = 0.75.
            var t = Mathf.InverseLerp(first.Time, next.Time, renderTime);
            var planarMotion = Vector3.ProjectOnPlane(next.Position - first.Position, Vector3.up);
            return new Sample
            {
                Time = renderTime,
                Position = Vector3.Lerp(first.Position, next.Position, t),
                Direction = Vector3.Slerp(first.Direction, next.Direction, t),
                Moving = planarMotion.sqrMagnitude > .000001f,
                Running = first.Running
            };
        }
    }
}
