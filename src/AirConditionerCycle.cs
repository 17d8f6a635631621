using System;
using UnityEngine;

namespace AirConditionerAlive
{
    /// <summary>
    /// Runs a wall unit B by itself: its clip opens the model while the hum and the airflow play,
    /// then they stop, the clip closes the model and the unit rests, and again. The air curtain and
    /// the ceiling unit derive from it, so all three keep this one timing.
    /// </summary>
    public class AirConditionerCycle : MonoBehaviour
    {
        // Seconds of game time; the unit switches on at its first Update.
        private const float RunTime = 30f;
        private const float RestTime = 10f;
        private GameObject _model;
        private AnimationClip _clip;
        private AudioSource _hum;
        protected ParticleSystem[] _airflows;
        private Action<string> _log;
        private float _elapsed;
        private bool _running;

        public bool Initialize(Animator animator, AudioSource hum, ParticleSystem airflow, Action<string> log)
        {
            AnimationClip[] clips = animator != null && animator.runtimeAnimatorController != null
                ? animator.runtimeAnimatorController.animationClips
                : new AnimationClip[0];
            if (clips.Length == 0) return false;
            _model = animator.gameObject;
            _clip = clips[0];
            // From here on the cycle alone poses the model, which starts closed.
            animator.enabled = false;
            _clip.SampleAnimation(_model, 0f);
            Attach(hum, airflow, log);
            return true;
        }

        protected void Attach(AudioSource hum, ParticleSystem airflow, Action<string> log)
        {
            _hum = hum;
            // With no airflow (the particle shader was missing) the unit runs with its sound alone.
            _airflows = airflow == null ? new ParticleSystem[0] : new[] { airflow };
            _log = log;
        }

        private void Update()
        {
            bool running = _elapsed < RunTime;
            if (running != _running)
            {
                _running = running;
                foreach (ParticleSystem airflow in _airflows)
                {
                    if (running) airflow.Play();
                    else airflow.Stop();
                }
                if (running) _hum.Play();
                else _hum.Stop();
                // The hum sits on the unit itself, so its name is the unit's.
                _log(_hum.name + (running ? " switched on" : " switched off"));
            }
            // The clip opens the model over its length after the switch-on, and closes it the same
            // way, sampled backwards, after the switch-off.
            if (_clip != null)
                _clip.SampleAnimation(_model, running ? Mathf.Min(_elapsed, _clip.length) : Mathf.Max(_clip.length - (_elapsed - RunTime), 0f));
            _elapsed = (_elapsed + Time.deltaTime) % (RunTime + RestTime);
        }
    }

    /// <summary>
    /// Runs a wall unit A, whose model has no clip: hum and air curtain on, then off, and again. Its
    /// presence marks the unit as done.
    /// </summary>
    public sealed class AirCurtainCycle : AirConditionerCycle
    {
        public void Initialize(AudioSource hum, ParticleSystem airflow, Action<string> log) => Attach(hum, airflow, log);
    }

    /// <summary>
    /// Runs a ceiling unit as a B unit, with a stream for each vent once the fit has made them.
    /// </summary>
    public sealed class CeilingAirConditionerCycle : AirConditionerCycle
    {
        public bool Initialize(Animator animator, AudioSource hum, Action<string> log) => Initialize(animator, hum, null, log);

        public void SetAirflow(ParticleSystem[] airflows) => _airflows = airflows;
    }
}
