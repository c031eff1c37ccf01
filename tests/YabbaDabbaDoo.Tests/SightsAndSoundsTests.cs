/*
 * Tests the car's sounds, lamps, speedometer, controls hint and moving parts. A built vehicle is
 * driven through Engine key presses and timed runs, then its state is read. The car's private
 * audio sources are reached by reflection through its m_sound field. The speedometer is checked
 * through what GUI.Drawn records each frame: labels in draw order, then textures for the face, the
 * needle's shadow and the needle. Settings are changed mid-test through MainConfig and take effect
 * in the following frames.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    public class SightsAndSoundsTests
    {
        /// <summary>
        /// Non-public members, instance or static, for reading fields the car does not expose.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// GetField returns null for a wrong name, so GetValue then throws and the test fails.
        /// </summary>
        private static object Field(object o, string name) => o.GetType().GetField(name, Hidden).GetValue(o);

        // One of the car's sources: m_engine, m_roll, m_skid, m_horn, m_beep or m_hits.
        private static AudioSource Source(FlintstoneCar car, string name) => (AudioSource)Field(Field(car, "m_sound"), name);

        /// <summary>
        /// Only label items, kept in the order they were drawn.
        /// </summary>
        private static string[] Labels() => GUI.Drawn.Where(d => d.Kind == "label").Select(d => d.Text).ToArray();

        // The readout: the label (and its shadow) before the unit's.
        private static float Readout() => float.Parse(Labels()[^3]);

        /// <summary>
        /// Reads the emission colour from the renderer's property block. Color.clear means the lens
        /// is unlit.
        /// </summary>
        private static Color Glow(Renderer lens)
        {
            var block = new MaterialPropertyBlock();
            lens.GetPropertyBlock(block);
            return block.GetColor(Shader.PropertyToID("_EmissionColor"));
        }

        /// <summary>
        /// World position of the first transform under the local player with that bone name. First
        /// throws if there is none.
        /// </summary>
        private static Vector3 Hand(string bone) => Host.Me.GetComponentsInChildren<Transform>().First(t => t.name == bone).position;

        /// <summary>
        /// Sums the vertices of every mesh filter whose shared mesh has the name, including
        /// inactive objects. Zero means no such mesh has been built yet.
        /// </summary>
        private static int Vertices(string mesh) =>
            Resources.FindObjectsOfTypeAll<MeshFilter>().Where(f => f.sharedMesh != null && f.sharedMesh.name == mesh).Sum(f => f.sharedMesh.vertexCount);

        [Fact]
        public void Horn_SoundsWhileTheKeyIsHeld_RenewedPastFiveSeconds_AndStopsAfter()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            AudioSource horn = Source(car, "m_horn");
            Assert.False(horn.isPlaying);

            Engine.Press(KeyCode.H);
            // Six seconds held runs past five, so the horn must have been renewed to still be
            // playing.
            Engine.Run(6f);
            Assert.True(horn.isPlaying);
            Assert.Equal("ydd_car_horn", horn.clip.name);
            Assert.Equal(0.3f, horn.volume, 3); // 0.6 x Horn Volume 0.5

            // Half a second after release the horn has stopped and its volume is back at zero.
            Engine.Release(KeyCode.H);
            Engine.Run(0.5f);
            Assert.False(horn.isPlaying);
            Assert.Equal(0f, horn.volume);
        }

        [Fact]
        public void Lights_HeadLensesGlowAtNight_OffOnceLeft()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            // Night with the driver aboard. The 0.2 s run lets the lamps update.
            World.SetDaylight(false);
            Engine.Run(0.2f);
            Assert.Equal(car.m_headGlow, Glow(car.m_headLenses[0]));

            // Using the car again gets the driver out. Both lamp switches then go off and the tail
            // lens goes clear.
            Host.Use(car.gameObject);
            Assert.False(Host.Me.IsAttached() || car.m_headSwitch.activeSelf || car.m_tailSwitch.activeSelf);
            Assert.Equal(Color.clear, Glow(car.m_tailLenses[0]));
        }

        [Fact]
        public void Speedometer_ShowsTheSpeedInMphThenKmh_RWhenReversing_NothingWithAMenuOpen()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            Engine.Press(KeyCode.W);
            Engine.Run(3f);
            // 2.23694 turns m/s into MPH: 10 m/s reads about 22.4, and the readout must be within
            // 0.6 of that.
            Assert.Equal(car.Speed * 2.23694f, Readout(), 0.6f);
            Assert.Equal("MPH", Labels()[^1]);

            MainConfig.speedometerKmh.Value = true;
            Engine.Run(1f);
            // 3.6 turns m/s into km/h once the setting is on.
            Assert.Equal(car.Speed * 3.6f, Readout(), 0.6f);
            Assert.Equal("KM/H", Labels()[^1]);
            Engine.Release(KeyCode.W);

            // Holding S from a near stop reverses the car. Below -0.3 m/s the unit label gains "
            // R".
            Host.Hold(KeyCode.S, 4f);
            Assert.True(car.Speed < -0.3f);
            Assert.Equal("KM/H  R", Labels()[^1]);

            // Each of the menu, the inventory or a hidden HUD suppresses all drawing. Each is
            // cleared again so they are tested one at a time.
            foreach (string ui in new[] { "Menu", "InventoryGui", "HudHidden" })
            {
                World.SetUi(ui, true);
                Engine.Frame();
                Assert.Empty(GUI.Drawn);
                World.SetUi(ui, false);
            }
            // Turning the speedometer off also leaves nothing drawn.
            MainConfig.speedometer.Value = false;
            Engine.Frame();
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void ControlsHint_ShownOnBoarding_FadesBeforeItsTime_GoneOnLeaving()
        {
            // With Controls Time 4 the hint is at full alpha at 1 s. A 2 s fade to 0 is under way
            // by 2.5 s, and alpha is 0 by 4.5 s.
            Host.Start("[General Settings]\nControls Time = 4\n");
            FlintstoneCar car = Host.Drive();
            var label = MessageHud.instance.m_messageText;
            Assert.StartsWith("W: go (Shift: faster)", label.text);
            Engine.Run(1f);
            Assert.Equal(1f, label.Alpha);
            Engine.Run(1.5f);
            Assert.Equal(0f, label.FadeTarget);
            Assert.Equal(2f, label.FadeDuration);
            Engine.Run(2f);
            Assert.Equal(0f, label.Alpha);

            // Getting out and back in shows the hint at full alpha again. Getting out once more
            // starts its fade to 0.
            Host.Use(car.gameObject);
            Host.Use(car.gameObject);
            Assert.Equal(1f, label.Alpha);
            Host.Use(car.gameObject);
            Assert.Equal(0f, label.FadeTarget);

            // With the hint turned off, boarding still works but adds nothing to the HUD's message
            // list.
            MainConfig.showControls.Value = false;
            int shown = MessageHud.instance.m_messages.Count;
            Host.Use(car.gameObject);
            Assert.True(Host.Me.IsAttached());
            Assert.Equal(shown, MessageHud.instance.m_messages.Count);
        }

        [Fact]
        public void Sounds_EngineRisesWithSpeed_RollScrubBeepSplash_AndTheWheelieThud()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            AudioSource engine = Source(car, "m_engine");
            // Idle pitch and volume, taken before accelerating, are the baseline for the rise.
            float idle = engine.pitch, quiet = engine.volume;
            Assert.True(engine.isPlaying);
            Engine.Press(KeyCode.W);
            Engine.Run(3f);
            Assert.True(engine.pitch > idle + 0.3f && engine.volume > quiet);
            Assert.True(Source(car, "m_roll").isPlaying);
            // Braking with Space while moving raises the skid source's volume above 0.05.
            Engine.Press(KeyCode.Space);
            Engine.Run(0.5f);
            Assert.True(Source(car, "m_skid").volume > 0.05f);
            Engine.Release(KeyCode.Space);
            Engine.Release(KeyCode.W);

            AudioSource beep = Source(car, "m_beep");
            Engine.Press(KeyCode.S);
            Engine.Run(4f);
            Assert.True(beep.isPlaying);
            Assert.Equal(0.225f, beep.volume, 3); // 0.45 x Reversing Beep Volume 0.5
            // With the beep volume at 0, the beep stops within the next frame.
            MainConfig.reverseBeepVolume.Value = 0f;
            Engine.Frame();
            Assert.False(beep.isPlaying);
            Engine.Release(KeyCode.S);

            // Raising the water to 0.3 m under the moving car plays the splash one-shot on the
            // hits source. An engine volume of 0 then stops the engine source.
            World.SetWaterLevel(0.3f);
            Host.Hold(KeyCode.W, 1f);
            Assert.Contains(Source(car, "m_hits").OneShots, shot => shot.clip.name == "ydd_car_splash");
            MainConfig.engineVolume.Value = 0f;
            Engine.Run(1f);
            Assert.False(engine.isPlaying);

            // A second Host.Start with a bike that needs no fuel. W held at speed while Space is
            // held for 0.8 s must end with the thud one-shot.
            Host.Start("[Bike]\nFuel Item = None\n");
            FlintstoneCar bike = Host.Build(BikePrefab.PrefabName);
            Host.Use(bike.gameObject);
            Host.Hold(KeyCode.W, 2f);
            Engine.Press(KeyCode.W);
            Host.Hold(KeyCode.Space, 0.8f);
            Engine.Run(0.5f);
            Assert.Contains(Source(bike, "m_hits").OneShots, shot => shot.clip.name == "ydd_car_thud");
        }

        [Fact]
        public void Effects_WheelsSpinAndSteer_SkidMarksAWakeAndSpray_HandsOnTheWheel()
        {
            // The placeholder's wheel stood upright: lying flat, its axis is its own up, and both hands meet at its hub.
            Host.Start();
            FlintstoneCar car = Host.Drive();
            // Starting rotations, kept so the axle's spin and the steering wheel's turn can be
            // compared later.
            Quaternion wheel = car.m_frontAxle.localRotation, steering = car.m_steeringWheel.localRotation;
            Engine.Press(KeyCode.W);
            Engine.Run(2f);
            Assert.NotEqual(wheel, car.m_frontAxle.localRotation);
            // Each hand must lie 5 cm inside to 10 cm outside the rim radius from the wheel's
            // centre. The right hand must be more than 0.3 m to the car's right of the left hand.
            Vector3 left = Hand("LeftHand"), right = Hand("RightHand");
            foreach (Vector3 hand in new[] { left, right })
                Assert.InRange(Vector3.Distance(hand, car.m_steeringWheel.position), car.m_steeringRim - 0.05f, car.m_steeringRim + 0.1f);
            Assert.True(Vector3.Dot(right - left, car.transform.right) > 0.3f);
            Assert.Equal(0, Vertices("ydd_skid"));
            Engine.Press(KeyCode.Space);
            Engine.Press(KeyCode.A);
            Engine.Run(1f);
            // A spoke direction taken across the steering axis. Turning with A must swing it more
            // than 60°.
            Vector3 spoke = Vector3.Cross(car.m_steeringAxis, Vector3.right);
            Assert.True(Vector3.Angle(steering * spoke, car.m_steeringWheel.localRotation * spoke) > 60f);
            // Skidding while turning builds the skid-mark mesh, with at least 8 vertices.
            Assert.True(Vertices("ydd_skid") >= 8);
            Engine.Release(KeyCode.Space);
            Engine.Release(KeyCode.A);

            Assert.Equal(0, Vertices("ydd_wake"));
            // Water under the moving car builds the wake mesh and spawns a water-impact effect
            // clone.
            World.SetWaterLevel(0.3f);
            Engine.Run(1f);
            Assert.True(Vertices("ydd_wake") >= 8);
            Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), go => go.name.StartsWith("vfx_WaterImpact_Raft(Clone)"));
            Engine.Release(KeyCode.W);
        }

        // The dial's numbers: a number every 10 (20 past 60) up to one step above full speed, never fewer than
        // four steps; the amber band from cruise to full speed, none when cruise reaches it; Size with a floor.
        [Theory]
        [InlineData("", "0,10,20,30,40", true, 81f, 0f)]
        [InlineData("[Speedometer]\nKilometres Per Hour = true\nSize = 2\nHeight = 100", "0,10,20,30,40,50,60", true, 162f, 100f)]
        [InlineData("[Two Seat Car]\nFull Speed = 25\n[Speedometer]\nKilometres Per Hour = true", "0,20,40,60,80,100,120", true, 81f, 0f)]
        [InlineData("[Two Seat Car]\nCruise Speed = 20\n[Speedometer]\nSize = 0.4", "0,10,20,30,40", false, 40f, 0f)]
        public void Dial_NumberStepsBandAndSize(string config, string numbers, bool band, float radius, float raised)
        {
            // Third row: 25 m/s is 90 km/h, past 60, so the steps are 20. 90 rounds up to 100, and
            // one step more gives 120.
            Host.Start(config);
            Host.Drive();
            Assert.Equal(numbers, string.Join(",", Labels()[..^4].Distinct()));
            GUI.DrawnItem dial = GUI.Drawn[0];
            // The radius is 81 at Size 1 and 162 at Size 2. Size 0.4 would give 32.4 but is held
            // at its floor of 40.
            Assert.Equal(radius * 2f, dial.Rect.width, 2);
            // GUI y grows downward. The dial's top sits 37.8 plus the Height setting above the
            // 1080 bottom, less its diameter: 1080 - 37.8 - 162 = 880.2 by default.
            Assert.Equal(1080f - 37.8f - raised - 2f * radius, dial.Rect.y, 2);

            var face = (Texture2D)dial.Texture;
            int amber = 0;
            // Scans the 256x256 face for reddish, low-blue pixels in a ring between 0.655 and
            // 0.695 of the radius from the centre at 127.5. More than 20 such pixels count as the
            // amber band.
            for (int x = 0; x < 256; x++)
            {
                for (int y = 0; y < 256; y++)
                {
                    float r = new Vector2(x - 127.5f, y - 127.5f).magnitude / 127.5f;
                    Color c = face.GetPixel(x, y);
                    amber += r > 0.655f && r < 0.695f && c.r > 0.5f && c.b < 0.5f ? 1 : 0;
                }
            }
            Assert.Equal(band, amber > 20);
        }

        // The needle: the third texture drawn (after the face and the needle's shadow).
        private static float Needle() => GUI.Drawn.Where(d => d.Kind == "texture").ElementAt(2).Angle;

        [Fact]
        public void Dial_IsTheRiddenVehiclesOwn_AndTheNeedleFollowsTheSpeed()
        {
            // The car is set slow, but the bike's own full speed of 24 must set the dial while
            // riding it. At zero the needle points at -110°.
            Host.Start("[Two Seat Car]\nCruise Speed = 5\nFull Speed = 6\n[Bike]\nFuel Item = None\nCruise Speed = 20\nFull Speed = 24\nAcceleration = 10\n");
            FlintstoneCar bike = Host.Build(BikePrefab.PrefabName);
            Host.Use(bike.gameObject);
            Assert.Equal(-110f, Needle(), 1);

            Engine.Press(KeyCode.LeftShift);
            Engine.Press(KeyCode.W);
            Engine.Run(5f);
            // Full speed 24 m/s is 54 MPH: the dial reads 0 to 70.
            Assert.Equal("0,10,20,30,40,50,60,70", string.Join(",", Labels()[..^4].Distinct()));
            Assert.True(Readout() > 50f);
            // The needle sweeps 220° from -110 at 0 to +110 at the top number 70: a reading of 54
            // puts it at about 59.7°.
            Assert.Equal(-110f + 220f * Readout() / 70f, Needle(), 2f);
            Engine.Release(KeyCode.W);
            Engine.Release(KeyCode.LeftShift);
        }

        [Fact]
        public void HornChoice_RecordedHornPlaysOut_AMissingOneFallsBackToTheBuiltIn_VolumeZeroStopsIt()
        {
            // Horn 3's prefab is renamed in the bundle so it cannot be found. Horn 2 is a
            // recording played once at pitch 1, not looped, and it is over within the following
            // second.
            Host.Start("[Two Seat Car]\nHorn Sound = Horn 2\n", bundle: b => b.Replace("prefab sfx_horn_03_ydd", "prefab sfx_horn_03_gone"));
            FlintstoneCar car = Host.Drive();
            AudioSource horn = Source(car, "m_horn");
            Host.Hold(KeyCode.H, 0.3f);
            Assert.Equal("sfx_horn_02_ydd", horn.clip.name);
            Assert.Equal(1f, horn.pitch);
            Engine.Run(0.3f);
            Assert.True(horn.isPlaying && !horn.loop); // let to play out its 1.2 s
            Engine.Run(1f);
            Assert.False(horn.isPlaying);

            // Switching to Horn 3 mid-game falls back to the built-in clip and logs the missing
            // sound.
            MainConfig.Car.HornSound.Value = "Horn 3";
            Host.Hold(KeyCode.H, 0.3f);
            Assert.Equal("ydd_car_horn", horn.clip.name);
            Assert.True(horn.isPlaying);
            Assert.True(Host.Logged("No sound in the asset bundle for the horn \"Horn 3\""));

            MainConfig.Car.HornSound.Value = "Horn 2";
            // At horn volume 0 even the recorded horn does not play.
            MainConfig.hornVolume.Value = 0f;
            Host.Hold(KeyCode.H, 0.3f);
            Assert.False(horn.isPlaying);
        }

        // Head lamps while driven in the dark (night or indoors), tail lamps then or while braking, brighter
        // when braking; lamps built as switched objects (two-seat car) or as plain Lights (one-seat car).
        [Theory]
        [InlineData(CarPrefab.PrefabName, true, false, false, false, false, 0.5f, 0.35f)]
        [InlineData(CarPrefab.PrefabName, false, false, false, true, true, 0.5f, 1f)]
        [InlineData(CarPrefab.PrefabName, true, true, false, true, true, 0.5f, 1f)]
        [InlineData(CarPrefab.PrefabName, true, false, true, false, true, 0.8f, 1.6f)]
        [InlineData(CarPrefab.SinglePrefabName, false, false, false, true, true, 0.5f, 1f)]
        [InlineData(CarPrefab.SinglePrefabName, true, false, true, false, true, 1.6f, 3f)]
        public void LampStates(string prefab, bool day, bool indoors, bool braking, bool head, bool tail, float intensity, float tailGlow)
        {
            // Fuel is turned off for both cars so they can be driven at once.
            Host.Start("[Two Seat Car]\nFuel Item = None\n[Single Seat Car]\nFuel Item = None\n");
            FlintstoneCar car = Host.Build(prefab);
            Host.Use(car.gameObject);
            World.SetDaylight(day);
            // Indoors is set directly on the player, which lights the head lamps even by day in
            // the third row.
            Host.Me.m_inInterior = indoors;
            if (braking)
            {
                // Getting up to speed and then pressing S while still moving forward is the
                // braking case.
                Host.Hold(KeyCode.W, 1.5f);
                Engine.Press(KeyCode.S);
            }
            Engine.Run(0.2f);
            // The two-seat car has switch objects and the single-seat car has plain Lights, so
            // each check reads whichever the car has.
            Assert.Equal(head, car.m_headSwitch != null ? car.m_headSwitch.activeSelf : car.m_headLights[0].enabled);
            Assert.Equal(tail, car.m_tailSwitch != null ? car.m_tailSwitch.activeSelf : car.m_tailLights[0].enabled);
            Assert.Equal(intensity, car.m_tailLights[0].intensity, 3);
            // The tail lens glows at a multiple of m_tailGlow: 0.35 by day with the lamps off, 1
            // at night, 1.6 when braking the two-seat car and 3 when braking the single-seat car.
            Assert.Equal(tailGlow * car.m_tailGlow.r, Glow(car.m_tailLenses[0]).r, 3);
        }
    }
}
