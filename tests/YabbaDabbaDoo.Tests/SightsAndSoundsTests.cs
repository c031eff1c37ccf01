using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    public class SightsAndSoundsTests
    {
        private readonly ITestOutputHelper m_out;
        public SightsAndSoundsTests(ITestOutputHelper output) => m_out = output;

        private static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        private static AudioSource Source(FlintstoneCar car, string name) => Field<AudioSource>(Field<CarSound>(car, "m_sound"), name);

        [Fact]
        public void Explore()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            AudioSource engine = Source(car, "m_engine");
            m_out.WriteLine($"idle: vol {engine.volume} pitch {engine.pitch} playing {engine.isPlaying}");
            Host.Hold(KeyCode.W, 3f);
            m_out.WriteLine($"speed {Host.Speed(car)} {car.Speed}: vol {engine.volume} pitch {engine.pitch} playing {engine.isPlaying}");
            foreach (var d in GUI.Drawn) m_out.WriteLine($"{d.Kind} {d.Text} {d.Rect.x},{d.Rect.y} {d.Texture?.name}");
            var label = MessageHud.instance.m_messageText;
            m_out.WriteLine($"hint '{label.text}' alpha {label.Alpha} {label.FadeTarget} {label.FadeDuration}");
            Engine.Press(KeyCode.H);
            Engine.Run(0.5f);
            AudioSource horn = Source(car, "m_horn");
            m_out.WriteLine($"horn vol {horn.volume} playing {horn.isPlaying} clip {horn.clip?.name}");
            Engine.Release(KeyCode.H);
            Engine.Run(0.5f);
            m_out.WriteLine($"horn vol {horn.volume} playing {horn.isPlaying} clip {horn.clip?.name}");
            World.SetDaylight(false);
            Engine.Run(0.1f);
            m_out.WriteLine($"head {car.m_headSwitch.activeSelf} tail {car.m_tailSwitch.activeSelf} {car.m_tailLights[0].intensity}");
            Engine.Press(KeyCode.S);
            Engine.Run(0.3f);
            m_out.WriteLine($"braking speed {car.Speed} head {car.m_headSwitch.activeSelf} tail {car.m_tailSwitch.activeSelf} {car.m_tailLights[0].intensity}");
            Engine.Run(4f);
            m_out.WriteLine($"rev speed {car.Speed} beep {Source(car, "m_beep").isPlaying}");
            foreach (var d in GUI.Drawn) m_out.WriteLine($"{d.Kind} {d.Text}");
            Engine.Release(KeyCode.S);
            m_out.WriteLine($"hint '{label.text}' alpha {label.Alpha} {label.FadeTarget} {label.FadeDuration}");
            Host.Hold(KeyCode.W, 3f);
            Engine.Press(KeyCode.Space);
            Engine.Press(KeyCode.A);
            Engine.Run(1.5f);
            Engine.Release(KeyCode.Space);
            Engine.Release(KeyCode.A);
            var skids = Field<System.Collections.IList>(Field<CarSkids>(car, "m_skids"), "m_marks");
            m_out.WriteLine($"skid marks {skids.Count} skid vol {Source(car, "m_skid").volume}");
            foreach (var mf in Resources.FindObjectsOfTypeAll<MeshFilter>()) if (mf.sharedMesh?.name == "ydd_skid" || mf.sharedMesh?.name?.Contains("wake") == true) m_out.WriteLine($"{mf.sharedMesh.name} {mf.sharedMesh.vertexCount}");
            World.SetWaterLevel(0.3f);
            Host.Hold(KeyCode.W, 2f);
            foreach (var mf in Resources.FindObjectsOfTypeAll<MeshFilter>()) if (mf.sharedMesh?.name?.Contains("wake") == true) m_out.WriteLine($"{mf.sharedMesh.name} {mf.sharedMesh.vertexCount}");
            m_out.WriteLine($"oneshots {string.Join(",", Source(car, "m_hits").OneShots.Select(o => o.clip.name))}");
            m_out.WriteLine($"splashes {Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name.StartsWith("vfx_"))}");
            var hand = Host.Me.transform.Find("Visual").GetComponentsInChildren<Transform>().First(t => t.name == "LeftHand");
            foreach (var t in Host.Me.GetComponentsInChildren<Transform>()) m_out.WriteLine($"{t.name} {t.position}");
            m_out.WriteLine($"rim {car.m_steeringRim} axis {car.m_steeringAxis} wheel up {car.m_steeringWheel.up} grips {car.m_grips?.Length} seat {car.m_seats[0].position} me {Host.Me.transform.position}");
            m_out.WriteLine($"hand {hand.position} wheel {car.m_steeringWheel.position} d {Vector3.Distance(hand.position, car.m_steeringWheel.position)}");
        }
    }
}
