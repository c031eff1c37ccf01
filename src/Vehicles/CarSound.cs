using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace YabbaDabbaDoo.Vehicles;

/// <summary>
/// A car's voice: a filtered engine whose pitch follows road speed through four gears,
/// a rolling rumble while the wheels have traction, a scrub while it slips,
/// a horn, a reverse beep, a thump when it takes a knock and a splash when it meets water.
/// 
/// The loops are synthesized once and shared by all cars, normalized so they stay modest; the horn may
/// instead be one recorded in the asset bundle. One set of sources exists per car, on its own object, so
/// removing a car silences it with it.
/// </summary>
internal sealed class CarSound : IDisposable
{
    /// <summary>The choices of the "hornSound" setting: the built-in horn (the first choice, tied to "hornPitch"), or one of the recorded horns.</summary>
    internal static readonly string[] HornChoices = { BuiltInHorn, "Horn 1", "Horn 2", "Horn 3", "Horn 4", "Horn 5", "Horn 6" };

    /// <summary>The "hornSound" that selects the procedurally made horn.</summary>
    internal const string BuiltInHorn = "Built-in";

    // The recorded horns - the clip of sfx_horn_01_ydd .. sfx_horn_06_ydd - loaded once from the asset bundle.
    private static readonly System.Collections.Generic.Dictionary<string, AudioClip> s_recordedHorns = new();

    private static AudioClip? s_engineClip;
    private static AudioClip? s_rollClip;
    private static AudioClip? s_skidClip;
    private static AudioClip? s_thudClip;
    private static AudioClip? s_hornClip;
    private static AudioClip? s_beepClip;
    private static AudioClip? s_splashClip;
    private static AudioMixerGroup? s_mixer;
    private static int s_mixerTries;

    /// <summary>
    /// AudioClip.SetData(float[], int) is called by reflection, and every clip below is filled
    /// through this handle.
    /// </summary>
    private static readonly MethodInfo SetData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })!;

    private readonly GameObject m_go;
    private AudioSource? m_engine, m_roll, m_skid, m_horn, m_beep, m_hits;
    private float m_rev; // 0..1, eased
    private int m_gear;
    private bool m_honking;

    private readonly VehicleSettings? m_settings;
    private readonly float m_hornPitch;
    private string m_hornChoice; // the "hornSound" the current horn clip is for ("" none chosen yet), so the clip can be switched while the car is around
    private bool m_recorded;     // the current horn clip is a recorded horn, which plays at its natural pitch - the built-in horn is pitched by the car's "hornPitch"

    internal CarSound(Transform root, float hornPitch = 1f, VehicleSettings? settings = null)
    {
        m_settings = settings;
        m_hornPitch = hornPitch;
        m_go = new GameObject("Sounds");
        m_go.transform.SetParent(root, false);
        // Sound comes from 0.6 above the car's root.
        m_go.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        // If a step fails, the sources made before it stay and the later ones remain null. Each
        // Tick method skips null sources.
        try
        {
            m_engine = Make("Engine", EngineClip());
            m_roll = Make("Roll", RollClip());
            m_skid = Make("Skid", SkidClip());
            m_horn = Make("Horn", HornClip());
            m_horn.maxDistance = 80f;
            m_horn.pitch = hornPitch;
            m_beep = Make("Beep", BeepClip());
            m_beep.maxDistance = 40f;
            m_beep.pitch = hornPitch;
            // This source carries no clip of its own and is only used for one-shots.
            m_hits = Make("Hits", null);
            m_hits.loop = false;
            // A loud event rather than a whisper - what lands here should not have to be shouted over.
            m_hits.volume = 1f;
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] No car sounds: {e.Message}");
        }
    }

    private AudioSource Make(string name, AudioClip? clip)
    {
        var s = m_go.AddComponent<AudioSource>();
        s.clip = clip;
        s.loop = true;
        s.playOnAwake = false;
        s.volume = 0f;
        s.spatialBlend = 1f; // the car is a place in the world
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = 4f;
        s.maxDistance = 45f;
        s.dopplerLevel = 0.3f;
        // The mixer search is shared by all cars and capped at 20 scans in all. Once a group is
        // found it is reused, and once the cap is reached no more scans run and sources play
        // without a group.
        if (s_mixer == null && s_mixerTries++ < 20)
        {
            // This borrows the output group of any loaded source that has one, so the car plays
            // through the game's own mixer.
            foreach (var a in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (a != null && a.outputAudioMixerGroup != null) { s_mixer = a.outputAudioMixerGroup; break; }
            }
        }

        if (s_mixer != null) s.outputAudioMixerGroup = s_mixer;
        return s;
    }

    /// <summary>Ease the loops toward their targets and start/stop them as they (de)mute.</summary>
    /// <param name="driven">Is anyone driving.</param>
    /// <param name="speedFraction">Road speed over top speed, 0..1.</param>
    /// <param name="grounded">Has traction.</param>
    /// <param name="slip">How far the wheels are from pulling the body straight, 0..1.</param>
    internal void Tick(bool driven, float speedFraction, bool grounded, float slip)
    {
        float dt = Time.deltaTime;
        if (m_engine != null)
        {
            // Four gears up to top speed; the rev needle resets a little at each shift.
            float g = speedFraction * 4.2f;
            int gear = Mathf.Min(3, (int)g);
            // Past the top gear this clamps to 1, so the needle stays pinned at full rev.
            float within = Mathf.Clamp01(g - gear);
            // An upshift knocks 0.3 off the needle, but never below 0.10. A downshift leaves it
            // alone.
            if (driven && gear > m_gear) m_rev = Mathf.Max(0.10f, m_rev - 0.3f);
            // Undriven, the gear is held at 0, so the first gear change after driving off counts
            // as an upshift.
            m_gear = driven ? gear : 0;
            // While driven the rev target runs from 0.2 to 1.0 within each gear, so the engine
            // never idles at zero.
            float rev = driven ? 0.2f + 0.8f * within : 0f;
            // The motor winds up fast, unwinds slower.
            m_rev = Mathf.MoveTowards(m_rev, rev, dt * (rev > m_rev ? 2.4f : 1.2f));
            // Engine volume runs from 0.14 to 0.54 times the "engineVolume" setting. A setting of
            // 0 lets the loop fade out and stop.
            float target = driven ? (0.14f + 0.40f * m_rev) * MainConfig.engineVolume.Value : 0f;
            m_engine.volume = Mathf.MoveTowards(m_engine.volume, target, dt * 0.8f);
            // Pitch runs from 0.70 to 2.30, with a ±0.015 wobble at about 1 Hz (6.1 rad/s).
            m_engine.pitch = 0.70f + 1.6f * m_rev + Mathf.Sin(Time.time * 6.1f) * 0.015f;
            Run(m_engine);
        }

        if (m_roll != null)
        {
            // Rumble reaches its full 0.30 at 0.625 of top speed (1/1.6) and falls silent when the
            // wheels leave the ground.
            float target = grounded ? Mathf.Clamp01(speedFraction * 1.6f) * 0.30f : 0f;
            m_roll.volume = Mathf.MoveTowards(m_roll.volume, target, dt * 1.2f);
            m_roll.pitch = 0.75f + 0.7f * speedFraction;
            Run(m_roll);
        }

        if (m_skid != null)
        {
            // Scrub needs ground contact. Slip of 1 gives 0.35, and it eases three times faster
            // than the rumble so skids are heard promptly.
            float target = grounded ? slip * 0.35f : 0f;
            m_skid.volume = Mathf.MoveTowards(m_skid.volume, target, dt * 3f);
            m_skid.pitch = 0.9f + 0.3f * speedFraction;
            Run(m_skid);
        }
    }

    /// <summary>Hold or release the horn.</summary>
    internal void Horn(bool on) => m_honking = on;

    /// <summary>
    /// Follow the horn: the built-in horn fades in while held and out when released. A recorded horn
    /// starts from its beginning, loops while held, and plays out to its end once released.
    /// </summary>
    internal void TickHorn()
    {
        if (m_horn == null) return;
        ChooseHorn();
        float target = 0.6f * MainConfig.hornVolume.Value;
        if (!m_recorded)
        {
            m_horn.volume = Mathf.MoveTowards(m_horn.volume, m_honking ? target : 0f, Time.deltaTime * (m_honking ? 12f : 8f));
            Run(m_horn);
            return;
        }
        // A recorded horn plays at full volume; its loop is on only while the horn is held.
        m_horn.volume = target;
        // With a horn volume of 0 the recorded clip is stopped outright rather than left to play
        // out.
        if (target <= 0.001f) { m_horn.Stop(); return; }
        if (m_honking)
        {
            m_horn.loop = true;
            if (!m_horn.isPlaying)
            {
                // A press only rewinds the clip once the last one has finished. A press during the
                // play-out just turns the loop back on.
                m_horn.time = 0f;
                m_horn.Play();
            }
        }
        else
        {
            // With the loop off the clip ends by itself. isPlaying then turns false, so the next
            // press starts it from 0.
            m_horn.loop = false; // let the recorded clip play out
        }
    }

    /// <summary>
    /// Switch the horn's clip when "hornSound" asks for another horn: the recorded horns are clips from the
    /// asset bundle; "Built-in" (or a recorded horn that cannot be found) is the procedurally made clip.
    /// </summary>
    private void ChooseHorn()
    {
        string choice = m_settings?.HornSound?.Value ?? BuiltInHorn;
        // The clip is only rebuilt when the setting changes, and on the first call, when no choice
        // has been stored.
        if (choice == m_hornChoice) return;
        m_hornChoice = choice;
        // A recorded horn plays at its natural pitch; the built-in horn is pitched by its hornPitch.
        var recorded = RecordedHorn(choice);
        m_recorded = recorded != null;
        // The source is stopped and muted before its clip is swapped, so the old horn is not heard
        // at the new clip's settings.
        m_horn!.Stop();
        m_horn.volume = 0f;
        m_horn.clip = recorded ?? HornClip();
        // This overrides the pitch set in the constructor whenever the choice changes.
        m_horn.pitch = m_recorded ? 1f : m_hornPitch;
        m_horn.loop = true;
    }

    /// <summary>
    /// The sound of a recorded horn - the named clip from the asset bundle, for a "hornSound" of
    /// "Horn 1" .. "Horn 6" - null for "Built-in", or when the mod's assets are not to be found.
    /// </summary>
    private static AudioClip? RecordedHorn(string? choice)
    {
        // Only "Horn " followed by an integer is looked up. "Horn 1" becomes sfx_horn_01_ydd.
        if (string.IsNullOrEmpty(choice) || !choice!.StartsWith("Horn ") || !int.TryParse(choice.Substring(5), out var n)) return null;
        if (s_recordedHorns.TryGetValue(choice, out var cached)) return cached; // the asset is pulled once, or has been pulled before and missed
        AudioClip? clip = null;
        string name = "sfx_horn_" + n.ToString("00") + "_ydd";
        try
        {
            var src = YabbaDabbaDooMod.ydd != null ? YabbaDabbaDooMod.ydd.LoadAsset<GameObject>(name) : null; // the bundle's ZSFX prefabs
            var zsfx = src != null ? src.GetComponent<ZSFX>() : null;
            // A ZSFX's first clip is preferred; a plain AudioSource's clip is the fallback.
            if (zsfx != null && zsfx.m_audioClips != null && zsfx.m_audioClips.Length > 0) clip = zsfx.m_audioClips[0];
            else if (src != null && src.GetComponent<AudioSource>() != null) clip = src.GetComponent<AudioSource>().clip;
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] Could not load {name}: {e.Message}");
        }

        if (clip == null) Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] No sound in the asset bundle for the horn \"{choice}\" ({name}): the built-in horn is used.");
        s_recordedHorns[choice] = clip; // stored even when it seems to be missing: the bundle cannot change mid-game, and each failing TickHorn would pull it again
        return clip;
    }

    /// <summary>Start or stop the quiet tone heard while the car is going backwards.</summary>
    internal void TickBeep(bool reversing)
    {
        if (m_beep == null) return;
        float target = 0.45f * MainConfig.reverseBeepVolume.Value;
        // The beep only starts when its volume setting is above the silence threshold. Turning the
        // setting to 0 stops it on the next tick.
        if (reversing && target > 0.001f)
        {
            m_beep.volume = target;
            if (!m_beep.isPlaying) { m_beep.time = 0f; m_beep.Play(); }
        }
        else if (m_beep.isPlaying)
        {
            m_beep.Stop();
        }
    }

    /// <summary>A thump when the body takes a knock.</summary>
    internal void Thud(float strength)
    {
        if (m_hits == null) return;
        // Strength is clamped to 0..1 and used as the one-shot's volume scale against the source's
        // volume of 1.
        try { m_hits.PlayOneShot(ThudClip(), Mathf.Clamp01(strength)); }
        catch (Exception) { }
    }

    /// <summary>A splash, at a slightly varied pitch, when the car meets water.</summary>
    internal void Splash(float strength)
    {
        if (m_hits == null) return;
        try
        {
            // The pitch stays set on the shared source, so a thud after a splash plays at that
            // pitch.
            m_hits.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
            // Splashes are held to 0.7 of strength.
            m_hits.PlayOneShot(SplashClip(), Mathf.Clamp01(strength) * 0.7f);
        }
        catch (Exception) { }
    }

    /// <summary>Keep a loop running only while it is audible.</summary>
    private static void Run(AudioSource s)
    {
        // 0.001 is the silence threshold shared with the horn and beep. Stopped loops cost no
        // playback.
        if (s.volume > 0.001f && !s.isPlaying) s.Play();
        else if (s.volume <= 0.001f && s.isPlaying) s.Stop();
    }

    public void Dispose()
    {
        // Destroying the child object removes every source with it. The shared clips survive for
        // other cars.
        if (m_go != null) UnityEngine.Object.Destroy(m_go);
    }

    // ---------------------------------------------------------------- synthesis

    /// <summary>
    /// Twenty-six decaying two-harmonic pulses through a low-pass, with enough broadband grit that a
    /// sine-rich waveform does not turn the brain off. 44.1 kHz so the resampled pitching stays smooth.
    /// </summary>
    private static AudioClip EngineClip()
    {
        if (s_engineClip != null) return s_engineClip;
        // 44096 = 26 × 1696, so the 26 pulses tile the clip exactly with no gap. Each is about
        // 38.5 ms long at 44.1 kHz.
        const int n = 44096;
        var data = new float[n];
        // Fixed seeds make every car and every run produce identical clips.
        var r = new System.Random(11);
        for (int cyc = 0; cyc < 26; cyc++)
        {
            float amp = 0.8f + 0.2f * (float)r.NextDouble();
            float f = 88f + 14f * (float)r.NextDouble();
            int span = 1696;
            for (int i = 0; i < span; i++)
            {
                float t = i / 44100f;
                float env = Mathf.Exp(-t / 0.014f);
                float tone = 0.8f * Mathf.Sin(2 * Mathf.PI * f * t)
                           + 0.3f * Mathf.Sin(2 * Mathf.PI * f * 2 * t)
                           + 0.3f * ((float)r.NextDouble() * 2 - 1);
                data[cyc * 1696 + i] = amp * env * tone;
            }
        }
        // Peak starts at 0.001 so the normalising division never divides by zero, even on silence.
        float lo = 0f, bp = 0f, peak = 0.001f;
        for (int i = 0; i < n; i++)
        {
            // 163.36282 rad/s is 26 Hz, one exhaust cycle per pulse.
            data[i] += 0.12f * Mathf.Sin(163.36282f * i / 44100f); // the exhaust note
            // Two cascaded one-pole smoothers make the low-pass. Only the second stage's output is
            // kept.
            lo += (data[i] - lo) * 0.25f;
            bp += (lo - bp) * 0.3f;
            data[i] = bp;
            peak = Mathf.Max(peak, Mathf.Abs(bp));
        }
        // This normalises the peak to 0.8, whatever the random pulses summed to.
        for (int i = 0; i < n; i++) data[i] *= 0.8f / peak;
        s_engineClip = AudioClip.Create("ydd_car_engine", n, 1, 44100, false);
        SetData.Invoke(s_engineClip, new object[] { data, 0 });
        return s_engineClip;
    }

    /// <summary>
    /// Band-limited noise, swelling slowly, with its ends cross-faded so it loops - the scrub of a
    /// slipping tire.
    /// </summary>
    private static AudioClip SkidClip()
    {
        if (s_skidClip != null) return s_skidClip;
        const int n = 44100;
        var d = new float[n];
        var r = new System.Random(9);
        float bright = 0f, body = 0f, peak = 0.001f;
        for (int i = 0; i < n; i++)
        {
            float w = (float)r.NextDouble() * 2 - 1;
            bright += (w - bright) * 0.5f; // the scrub's sibilance
            body += (w - body) * 0.08f;    // the gravel under it
            d[i] = (bright - body) * (0.75f + 0.25f * Mathf.Sin(i * 0.0031f));
            peak = Mathf.Max(peak, Mathf.Abs(d[i]));
        }
        // The first 2000 samples fade in over samples 42100..44099. Since the clip is cut at
        // 42100, playback wrapping from the end continues seamlessly into the start.
        for (int i = 0; i < 2000; i++)
        {
            float a = i / 2000f;
            d[i] = d[i] * a + d[42100 + i] * (1f - a);
        }
        // At 22050 Hz, 42100 samples last about 1.91 s.
        var clip = new float[42100];
        System.Array.Copy(d, 0, clip, 0, 42100);
        // The peak was measured before the cross-fade. A blend of two samples cannot exceed it, so
        // the result still tops out at 0.8.
        for (int i = 0; i < clip.Length; i++) clip[i] *= 0.8f / peak;
        s_skidClip = AudioClip.Create("ydd_car_skid", 42100, 1, 22050, false);
        SetData.Invoke(s_skidClip, new object[] { clip, 0 });
        return s_skidClip;
    }

    /// <summary>
    /// One-shot. A third of a second falling from 90 Hz to 40 Hz, under a little grit.
    /// </summary>
    private static AudioClip ThudClip()
    {
        if (s_thudClip != null) return s_thudClip;
        // 7350 samples at 22050 Hz is a third of a second.
        const int n = 7350;
        var d = new float[n];
        var r = new System.Random(3);
        float phase = 0f, bright = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / 22050f;
            float env = Mathf.Exp(-t / 0.07f);
            float f = Mathf.Lerp(90f, 40f, Mathf.Clamp01(t / 0.2f));
            // Phase is accumulated rather than computed from t, so the 90 to 40 Hz sweep stays
            // continuous without a jump.
            phase += 2 * Mathf.PI * f / 22050f;
            bright += (((float)r.NextDouble() * 2 - 1) - bright) * 0.25f;
            d[i] = env * (0.9f * Mathf.Sin(phase) + 0.5f * bright);
        }

        s_thudClip = AudioClip.Create("ydd_car_thud", n, 1, 22050, false);
        SetData.Invoke(s_thudClip, new object[] { d, 0 });
        return s_thudClip;
    }

    /// <summary>
    /// A car driving into water: a quick crack as it goes under, then the crest breaking down the
    /// sides - broadband, darker as it falls off, with a few bubbles run through it.
    /// </summary>
    private static AudioClip SplashClip()
    {
        if (s_splashClip != null) return s_splashClip;
        // 11025 samples at 22050 Hz is half a second, long enough for the last bubble, which
        // starts at 0.31 s and lasts 0.04 s.
        const int n = 11025, sr = 22050;
        var d = new float[n];
        var r = new System.Random(5);
        float lo = 0f;
        float bp = 0f;
        var bub = new float[] { .06f, .11f, .17f, .24f, .31f }; // when the bubbles pop, as the crest falls apart
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;
            // The crack rises over 8 ms and then decays with a 0.12 s time constant.
            float env = Mathf.Clamp01(t / 0.008f) * Mathf.Exp(-t / 0.12f); // a sharp crack, then a flat fade
            float w = (float)r.NextDouble() * 2 - 1;
            // The smoothing coefficient falls from 0.6 to 0.15 over 0.3 s and then holds,
            // darkening the noise.
            float cut = Mathf.Lerp(0.6f, 0.15f, Mathf.Clamp01(t / 0.3f)); // the crest darkens as it spreads out and falls
            lo += (w - lo) * cut;
            bp += (lo - bp) * 0.08f;
            float s = env * ((lo - bp) * 0.7f + bp * 0.5f);
            foreach (var t0 in bub)
            {
                float u = t - t0;
                if (u > 0f && u < 0.04f)
                {
                    float f = Mathf.Lerp(1400f, 700f, u / 0.04f); // each bubble falls in pitch as it goes
                    s += 0.25f * Mathf.Exp(-u / 0.012f) * Mathf.Sin(2 * Mathf.PI * f * u);
                }
            }
            d[i] = s;
        }

        s_splashClip = AudioClip.Create("ydd_car_splash", n, 1, sr, false);
        SetData.Invoke(s_splashClip, new object[] { d, 0 });
        return s_splashClip;
    }

    /// <summary>Low-passed odd harmonics of 400 and 500 Hz - a two-tone.</summary>
    private static AudioClip HornClip()
    {
        if (s_hornClip != null) return s_hornClip;
        const int n = 44100;
        var raw = new float[n];
        float lo = 0f;
        // One second holds whole cycles of 400 and 500 Hz and all their harmonics, so the looped
        // clip has no seam.
        for (int i = 0; i < n; i++)
        {
            float t = i / 44100f;
            float tone = 0f;
            foreach (float f in new[] { 400f, 500f })
                for (int k = 1; k <= 7; k += 2) tone += Mathf.Sin(2 * Mathf.PI * f * k * t) / k;
            lo += (tone - lo) * 0.45f;
            raw[i] = lo;
        }

        float peak = 0.001f;
        for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(raw[i]));
        for (int i = 0; i < n; i++) raw[i] *= 0.8f / peak;
        s_hornClip = AudioClip.Create("ydd_car_horn", n, 1, 44100, false);
        SetData.Invoke(s_hornClip, new object[] { raw, 0 });
        return s_hornClip;
    }

    /// <summary>Two tones - 1 kHz and its third harmonic.</summary>
    private static AudioClip BeepClip()
    {
        if (s_beepClip != null) return s_beepClip;
        // The half that is left untouched stays at zero, giving the silent half of the beep.
        const int n = 44100; // a whole second: half a beep, half silence, looped
        var data = new float[n];
        int half = n / 2;
        for (int i = 0; i < half; i++)
        {
            float t = i / 44100f;
            // Edges ramp over 220 samples, about 5 ms, to avoid clicks at either end of the beep.
            float env = Mathf.Min(1f, Mathf.Min(i, half - i) / 220f); // soft edges either side
            data[i] = 0.8f * env * (0.85f * Mathf.Sin(2f * Mathf.PI * 1000f * t)
                + 0.15f * Mathf.Sin(2f * Mathf.PI * 3000f * t));
        }

        s_beepClip = AudioClip.Create("ydd_car_beep", n, 1, 44100, false);
        SetData.Invoke(s_beepClip, new object[] { data, 0 });
        return s_beepClip;
    }

    /// <summary>
    /// Filtered noise, with its ends cross-faded so it loops without a tick - the brownish
    /// rut noise of the rock track.
    /// </summary>
    private static AudioClip RollClip()
    {
        if (s_rollClip != null) return s_rollClip;
        const int n = 44100;
        var d = new float[n];
        var r = new System.Random(5);
        float bright = 0f, body = 0f, peak = 0.001f;
        for (int i = 0; i < n; i++)
        {
            bright += (((float)r.NextDouble() * 2 - 1) - bright) * 0.18f; // gravel
            body += (bright - body) * 0.4f;                               // the rumble
            d[i] = body;
        }

        // Cross-fade the ends over 2000 samples.
        for (int i = 0; i < 2000; i++)
        {
            float a = i / 2000f;
            // This matches the skid clip's seam: the clip is cut at 42100 below, so its end flows
            // into the faded-in start.
            d[i] = d[i] * a + d[42100 + i] * (1f - a);
        }

        // Here the peak includes the tail beyond 42100 that is discarded.
        for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(d[i]));
        for (int i = 0; i < n; i++) d[i] *= 0.8f / peak;
        s_rollClip = AudioClip.Create("ydd_car_roll", 42100, 1, 22050, false);
        var clip = new float[42100];
        System.Array.Copy(d, 0, clip, 0, 42100);
        SetData.Invoke(s_rollClip, new object[] { clip, 0 });
        return s_rollClip;
    }
}
