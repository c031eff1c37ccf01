using System;
using UnityEngine;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Car;

/// <summary>
/// A dashboard dial for the car, drawn in immediate mode. The ring, the ticks and the cruise band are
/// painted once into one <see cref="Texture2D"/>, which is rebuilt only when the dial's numbers change.
/// The numbers, the needle and the speed readout are drawn in front of it every repaint.
///
/// The dial is hidden whenever the game hides its own head-up display or a menu is open.
/// </summary>
internal static class SpeedometerHud
{
    const int FaceSize = 256;          // Texels along each side of the face texture
    const float Sweep = 220f;          // Degrees the needle travels over
    const float Start = -110f;         // Degrees from straight up at the slowest mark, clockwise
    const int MinorsPerMajor = 4;

    static readonly Color StoneDeep = Hex(0x0A0B0D);
    static readonly Color Stone = Hex(0x14161A);
    static readonly Color StoneHi = Hex(0x1F2329);
    static readonly Color Brass = Hex(0xC9A45C);
    static readonly Color BrassHi = Hex(0xF2D9A0);
    static readonly Color BrassDim = Hex(0x6B5630);
    static readonly Color TextHi = Hex(0xF7F4EE);
    static readonly Color Muted = Hex(0x9FA0A2);
    static readonly Color NeedleRed = Hex(0xDD6A57);
    static readonly Color Amber = Hex(0xE8B25C);

    static FlintstoneCar s_car;
    static float s_shown; // current display speed in the player's units, eased towards the real one
    static float s_styledFor = -1f;

    static Texture2D s_face;
    static string s_faceKey;

    static bool s_broken;

    static bool Kmh => MainConfig.speedometerKmh.Value;
    static float ToUnits(float metresPerSecond) => metresPerSecond * (Kmh ? 3.6f : 2.23694f);

    /// <summary>Runs once a frame: find the car being driven, if there is one, and ease the shown speed.</summary>
    internal static void Tick()
    {
        s_car = null;
        if (s_broken || MainConfig.modEnabled?.Value != true || !MainConfig.speedometer.Value)
        {
            return;
        }

        s_car = FlintstoneCar.SatIn(Player.m_localPlayer);

        // The needle creeps rather than jumping, which also sells the idea that there is a needle at all.
        var target = s_car != null ? Mathf.Abs(ToUnits(s_car.Speed)) : 0f;
        // Lerp by deltaTime * 8, clamped so a long frame lands on the target instead of
        // overshooting.
        s_shown = Mathf.Lerp(s_shown, target, Mathf.Clamp01(Time.deltaTime * 8f));
    }

    static bool MenuOpen()
    {
        return InventoryGui.IsVisible()
            || Menu.IsVisible()
            || Minimap.IsOpen()
            || global::Console.IsVisible()
            || TextInput.IsVisible()
            || StoreGui.IsVisible()
            || (Hud.instance != null && Hud.InRadial());
    }

    internal static void Draw()
    {
        var car = s_car;
        // Input and layout events would draw nothing, so only Repaint passes; the car read in Tick
        // is what is drawn.
        if (car == null || Event.current.type != EventType.Repaint || Hud.IsUserHidden() || MenuOpen())
        {
            return;
        }

        try
        {
            // The ridden vehicle's own speeds; cruise is capped at run speed so the band can never end before it starts.
            var cruise = ToUnits(Mathf.Min(car.CruiseSpeed, car.TopSpeed));
            var top = ToUnits(car.TopSpeed);

            // A number every 10 (20 on faster dials), with four divisions between numbers.
            var step = top <= 60f ? 10 : 20;
            // The dial always spans at least four numbers, and tops out one step above run speed.
            // Run speed 15 m/s is 54 km/h: step 10, CeilToInt(5.4)+1 = 7, so the dial reads 0 to
            // 70.
            var dialMax = Mathf.Max(step * MinorsPerMajor, (Mathf.CeilToInt(top / step) + 1) * step);

            // The band fractions are of dialMax, so with cruise 36 km/h on a 70 dial the amber
            // segment starts at about 0.51.
            if (!EnsureFace(dialMax, step, cruise / dialMax, top / dialMax))
            {
                return;
            }

            // Never smaller than 40 pixels in radius, whatever the scale setting.
            var size = Mathf.Max(40f, Screen.height * 0.075f * MainConfig.speedometerScale.Value);
            var cx = Screen.width * 0.5f;
            // Centre sits above the bottom edge by 3.5% of screen height, the configured offset
            // and the radius, so the whole disc is on screen.
            var cy = Screen.height - (Screen.height * 0.035f) - MainConfig.speedometerOffset.Value - size;

            EnsureStyles(size);

            // The ring and the ticks are in the texture; the numbers and the needle go in front of it.
            var colour = GUI.color;
            // Slight translucency over the face; the previous tint is restored so later GUI draws
            // are unaffected.
            GUI.color = new Color(1f, 1f, 1f, 0.94f);
            GUI.DrawTexture(new Rect(cx - size, cy - size, size * 2f, size * 2f), s_face, ScaleMode.StretchToFill, true);
            GUI.color = colour;

            // Numbers inside the ring of ticks, drawn as labels rather than baked into the face.
            for (var value = 0; value <= dialMax; value += step)
            {
                var radians = Angle((float)value / dialMax) * Mathf.Deg2Rad;
                var x = cx + (Mathf.Sin(radians) * size * 0.56f);
                var y = cy - (Mathf.Cos(radians) * size * 0.56f);
                Ink(new Rect(x - (size * 0.2f), y - (size * 0.1f), size * 0.4f, size * 0.2f), value.ToString(), s_tick);
            }

            Needle(cx, cy, size, Angle(s_shown / dialMax));

            // Speed is signed, while s_shown is its magnitude; the small threshold keeps a car
            // rocking at rest from showing R.
            var reversing = car.Speed < -0.3f;
            Ink(new Rect(cx - (size * 0.5f), cy + (size * 0.2f), size, size * 0.34f), Mathf.RoundToInt(s_shown).ToString(), s_big);
            Ink(new Rect(cx - (size * 0.5f), cy + (size * 0.54f), size, size * 0.16f), (Kmh ? "KM/H" : "MPH") + (reversing ? "  R" : ""), s_unit);
        }
        catch (Exception exception)
        {
            // A dial is not worth the whole plugin: log once, stop for the session, leave the rest alone.
            Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] The speedometer stopped drawing: {exception}");
            s_broken = true;
        }
    }

    /// <summary>Hands the face texture back and forgets the car.</summary>
    internal static void Release()
    {
        if (s_face != null)
        {
            // Textures are not collected with the managed object, so the face must be destroyed
            // explicitly.
            UnityEngine.Object.Destroy(s_face);
        }

        s_face = null;
        s_faceKey = null;
        s_car = null;
        s_shown = 0f;
    }

    /// <summary>The dial fraction to needle angle: clockwise from <see cref="Start"/> over <see cref="Sweep"/> degrees.</summary>
    static float Angle(float fraction) => Start + (Sweep * Mathf.Clamp01(float.IsNaN(fraction) ? 0f : fraction));

    static void Needle(float cx, float cy, float radius, float angle)
    {
        // Rotate the drawing about the pivot, then put the ordinary whole-screen matrix back.
        var matrix = GUI.matrix;
        // RotateAroundPivot changes GUI.matrix, so the matrix saved above must be restored before
        // the boss and the labels are drawn.
        GUIUtility.RotateAroundPivot(angle, new Vector2(cx, cy));

        var width = Mathf.Max(2f, radius * 0.035f);
        var reach = radius * 0.8f;
        var tail = radius * 0.13f;

        // Shadow copy offset by one pixel, drawn first so the needle covers it.
        Fill(new Rect(cx - (width * 0.5f) + 1f, cy - reach + 1f, width, reach + tail), new Color(0f, 0f, 0f, 0.55f));
        Fill(new Rect(cx - (width * 0.5f), cy - reach, width, reach + tail), NeedleRed);
        // Highlight down the outer half of the needle only.
        Fill(new Rect(cx - (width * 0.28f), cy - reach, width * 0.56f, reach * 0.55f), new Color(1f, 1f, 1f, 0.35f));

        GUI.matrix = matrix;

        // The boss goes on top of the needle root, which is also what hides the rotation pivot.
        var boss = radius * 0.1f;
        Fill(new Rect(cx - boss, cy - boss, boss * 2f, boss * 2f), StoneDeep);
        Fill(new Rect(cx - (boss * 0.45f), cy - (boss * 0.45f), boss * 0.9f, boss * 0.9f), BrassDim);
    }

    static void Fill(Rect rect, Color colour)
    {
        var previous = GUI.color;
        GUI.color = colour;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = previous;
    }

    /// <summary>Text with a one-pixel shadow.</summary>
    static void Ink(Rect rect, string text, GUIStyle style)
    {
        var previous = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
        GUI.color = previous;
        GUI.Label(rect, text, style);
    }

    static void EnsureStyles(float radius)
    {
        // Styles are rebuilt only when the radius moves by a pixel or more, since each rebuild
        // allocates three GUIStyles.
        if (s_big != null && Mathf.Abs(radius - s_styledFor) < 1f)
        {
            return;
        }

        s_styledFor = radius;
        s_big = Style(Mathf.RoundToInt(radius * 0.36f), FontStyle.Bold, TextHi);
        s_unit = Style(Mathf.RoundToInt(radius * 0.13f), FontStyle.Bold, Brass);
        s_tick = Style(Mathf.RoundToInt(radius * 0.14f), FontStyle.Normal, TextHi);
    }

    static GUIStyle Style(int size, FontStyle fontStyle, Color colour) => new(GUI.skin.label)
    {
        fontSize = Mathf.Max(8, size),
        fontStyle = fontStyle,
        alignment = TextAnchor.MiddleCenter,
        clipping = TextClipping.Overflow,
        wordWrap = false,
        normal = { textColor = colour },
    };

    static GUIStyle s_big, s_unit, s_tick;

    // -----------------------------------------------------------------
    //  The face: one texture, painted in software, rebuilt only when the dial itself would look different.
    // -----------------------------------------------------------------

    /// <summary>
    /// Builds the face if it is not already built for these numbers. The key is what the texture contains:
    /// the ticks and the cruise band - everything else is drawn afresh every frame.
    /// </summary>
    static bool EnsureFace(int dialMax, int step, float bandFrom, float bandTo)
    {
        // Band ends are rounded to whole percent, so small changes in configured speeds do not
        // repaint the texture every frame.
        var key = $"{dialMax}/{step}/{Mathf.Round(bandFrom * 100f)}/{Mathf.Round(bandTo * 100f)}";
        if (s_face != null && s_faceKey == key)
        {
            return true;
        }

        try
        {
            if (s_face == null)
            {
                s_face = new Texture2D(FaceSize, FaceSize, TextureFormat.RGBA32, true)
                {
                    name = "ydd_speedometer",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
            }

            // One tick per minor division plus the closing one: a 70 dial with step 10 has 7 * 4 +
            // 1 = 29 ticks, every fourth of them major and carrying a number.
            Paint(s_face, dialMax / step * MinorsPerMajor + 1, bandFrom, bandTo);
            s_faceKey = key;
            return true;
        }
        catch (Exception exception)
        {
            Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] Could not paint the speedometer: {exception}");
            // A failed paint releases the texture and stops the dial for the session, so the
            // failure is logged once only.
            Release();
            s_broken = true;
            return false;
        }
    }

    /// <summary>
    /// The dial itself: a stone disc with a brass bezel, a lighter inner ring, the cruise segment picked
    /// out in amber, and ticks that are longer on the major ones. Edges are feathered by distance, so they
    /// stay smooth at the size the face is drawn.
    ///
    /// Distances are normalised to the radius of a <see cref="FaceSize"/> square.
    /// </summary>
    static void Paint(Texture2D texture, int ticks, float bandFrom, float bandTo)
    {
        var count = FaceSize;
        var half = (count - 1) * 0.5f;
        // With FaceSize 256, half is 127.5, so the feather is about 0.0125 of the radius.
        var feather = 1.6f / half; // Normalised anti-aliasing distance, about a pixel and a half.
        var snap = FaceSize / 320f; // Stroke-width factor for ticks.

        // With 29 ticks over 220 degrees, ticks are 220 / 28, about 7.9 degrees apart.
        var stepDegrees = Sweep / (ticks - 1);
        var bandStart = Angle(bandFrom);
        var bandEnd = Angle(bandTo);

        var pixels = new Color32[count * count];

        for (var row = 0; row < count; row++)
        {
            var dy = row - half;
            for (var column = 0; column < count; column++)
            {
                var dx = column - half; // Right
                var distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                // r above 1 is outside the disc; the extra feather margin keeps the rim's
                // anti-aliased edge.
                var r = distance / half; // 1 at the dial edge

                // Texels beyond the feathered rim are left fully transparent and skip the shading
                // work.
                if (r > 1f + (feather * 2f))
                {
                    pixels[(row * count) + column] = new Color32(0, 0, 0, 0);
                    continue;
                }

                // 0 straight up, increasing clockwise
                var angle = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;

                // The body: stone, darker towards the edge
                var colour = Color.Lerp(Stone, StoneDeep, Mathf.Clamp01(r * 1.1f));

                // Brass bezel around the rim
                var bezel = Inside(r, 0.93f, 1f, feather);
                if (bezel > 0f)
                {
                    // Brightness follows the direction towards the upper left, so the bezel reads
                    // as lit from there; the centre texel would divide by almost zero, so it gets
                    // the mid value.
                    var top = distance > 0.01f ? Mathf.Clamp01(0.5f + (0.5f * ((-dx + dy) * 0.7071f / distance))) : 0.5f;
                    colour = Color.Lerp(colour, Color.Lerp(BrassDim, BrassHi, top), bezel);
                }

                // A lighter ring inside the bezel
                var dimple = Inside(r, 0.78f, 0.92f, feather);
                if (dimple > 0f)
                {
                    colour = Color.Lerp(colour, StoneHi, dimple * 0.5f);
                }

                // The cruise segment: an amber band under the inner edge of the ring
                var cruise = Inside(r, 0.64f, 0.71f, feather);
                // A cruise band under half a degree wide is not drawn, which also covers cruise
                // equal to run speed.
                if (cruise > 0f && bandEnd > bandStart + 0.5f)
                {
                    var along = Mathf.Min(Ramp(angle - bandStart, 1.2f), Ramp(bandEnd - angle, 1.2f));
                    colour = Color.Lerp(colour, Amber, cruise * along * 0.85f);
                }

                // The ticks
                var index = Mathf.RoundToInt((angle - Start) / stepDegrees);
                // Texels outside the sweep give an index below 0 or past the last tick and get no
                // tick.
                if (index >= 0 && index < ticks)
                {
                    var major = index % MinorsPerMajor == 0;
                    var inner = Inside(r, major ? 0.72f : 0.8f, 0.91f, feather);
                    if (inner > 0f)
                    {
                        var theta = Mathf.Deg2Rad * (Start + (index * stepDegrees));
                        // Perpendicular distance of the texel from the tick's radial line, used as
                        // the stroke's half-width test.
                        var across = Mathf.Abs((dx * Mathf.Cos(theta)) - (dy * Mathf.Sin(theta)));
                        var stroke = Ramp((major ? 2.6f : 1.4f) * snap * 0.5f - across, 1.3f);
                        colour = Color.Lerp(colour, major ? TextHi : Muted, inner * stroke);
                    }
                }

                var result = (Color32)colour;
                // Alpha fades over the feather at the rim and is capped at 0.93, on top of the
                // 0.94 tint used when drawing.
                result.a = (byte)Mathf.Clamp(Mathf.RoundToInt(Ramp(1f - r, feather) * 0.93f * 255f), 0, 255);
                pixels[(row * count) + column] = result;
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: true);
    }

    /// <summary>1 between <paramref name="from"/> and <paramref name="to"/>, fading over <paramref name="feather"/> at both edges.</summary>
    static float Inside(float value, float from, float to, float feather) => Mathf.Min(Ramp(value - from, feather), Ramp(to - value, feather));

    /// <summary>0.5 at the line, 1 at half of <paramref name="feather"/> into the positive side: an anti-aliasing ramp.</summary>
    static float Ramp(float distance, float feather) => feather > 0f ? Mathf.Clamp01(0.5f + (distance / feather)) : (distance > 0f ? 1f : 0f);

    static Color Hex(int rgb) => new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
}
