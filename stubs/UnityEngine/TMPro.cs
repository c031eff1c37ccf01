// Stand-in for Unity UI's Graphic and TextMeshPro's text label: text and a cross-faded alpha the host can read.
using System;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        private float m_fadeFrom = 1f;
        private float m_fadeStart;

        // Host-facing: where the last CrossFadeAlpha is heading and over how long.
        public float FadeTarget { get; private set; } = 1f;
        public float FadeDuration { get; private set; }

        // Host-facing: the alpha now, stepping toward FadeTarget over FadeDuration.
        public float Alpha
        {
            get
            {
                if (FadeDuration <= 0f)
                {
                    return FadeTarget;
                }
                float t = Mathf.Clamp01((Time.time - m_fadeStart) / FadeDuration);
                return m_fadeFrom + (FadeTarget - m_fadeFrom) * t;
            }
        }

        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            m_fadeFrom = Alpha;
            m_fadeStart = Time.time;
            FadeTarget = alpha;
            FadeDuration = Math.Max(0f, duration);
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
}
