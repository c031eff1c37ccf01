// Stand-in for the Unity engine's audio: clips with their length, sources holding what would be heard, mixer groups.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Linear
    }

    // A clip: its length; the samples are not kept, as nothing here plays them.
    public class AudioClip : Object
    {
        public int lengthSamples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)lengthSamples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                lengthSamples = lengthSamples,
                frequency = frequency
            };
        }

        // Takes the samples from offsetSamples (src/ calls it by reflection).
        public bool SetData(float[] data, int offsetSamples) => data != null && offsetSamples >= 0;
    }

    // A source holds what it is set to play; its play head follows Time.time, so a clip
    // that does not loop stops by itself once played out.
    public class AudioSource : Behaviour
    {
        private AudioClip m_clip;
        private bool m_loop;
        private float m_pitch = 1f;
        private bool m_playing;
        private float m_startPos;   // seconds into the clip at m_startTime
        private float m_startTime;

        // Host-facing: every PlayOneShot, in order.
        public readonly List<(AudioClip clip, float volume)> OneShots = new List<(AudioClip clip, float volume)>();

        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public AudioClip clip
        {
            get => m_clip;
            set
            {
                m_clip = value;
                m_playing = false;
            }
        }

        public bool loop
        {
            get => m_loop;
            set
            {
                Rebase();
                m_loop = value;
            }
        }

        public float pitch
        {
            get => m_pitch;
            set
            {
                Rebase();
                m_pitch = value;
            }
        }

        // Seconds into the clip.
        public float time
        {
            get => Position();
            set
            {
                m_startPos = value;
                m_startTime = Time.time;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!m_playing || m_clip == null)
                {
                    return false;
                }
                if (!m_loop && Raw() >= m_clip.length)
                {
                    m_playing = false;
                }
                return m_playing;
            }
        }

        public void Play()
        {
            if (m_clip == null)
            {
                return;
            }
            // Playing again restarts the clip; otherwise it starts where time put it.
            if (isPlaying || m_startPos >= m_clip.length)
            {
                m_startPos = 0f;
            }
            m_playing = true;
            m_startTime = Time.time;
        }

        public void Stop()
        {
            m_playing = false;
            m_startPos = 0f;
            m_startTime = Time.time;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale) => OneShots.Add((clip, volumeScale));

        // Where the play head would be, without wrapping.
        private float Raw()
        {
            return m_playing ? m_startPos + (Time.time - m_startTime) * Math.Abs(m_pitch) : m_startPos;
        }

        private float Position()
        {
            float p = Raw();
            float len = m_clip != null ? m_clip.length : 0f;
            if (len <= 0f)
            {
                return 0f;
            }
            return m_loop ? p % len : Math.Min(p, len);
        }

        // Fixes the play head before loop or pitch change how it moves on.
        private void Rebase()
        {
            bool playing = isPlaying;
            m_startPos = Position();
            m_startTime = Time.time;
            m_playing = playing;
        }
    }
}
