using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    public class SmashRemoveLogoutTests
    {
        private readonly ITestOutputHelper o;
        public SmashRemoveLogoutTests(ITestOutputHelper o) { this.o = o; }

        static T Thing<T>(string name, Vector3 at, Vector3 size, string layer = "static_solid") where T : Component
        {
            GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = at;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            return go.AddComponent<T>();
        }

        [Fact]
        public void Probe()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Host.Start();
            o.WriteLine("start " + sw.ElapsedMilliseconds);
            FlintstoneCar car = Host.Drive();
            o.WriteLine("drive " + sw.ElapsedMilliseconds);
            var f = typeof(FlintstoneCar).GetField("m_bodyMin", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance);
            var g = typeof(FlintstoneCar).GetField("m_bodyMax", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance);
            o.WriteLine($"body {f.GetValue(car)} {g.GetValue(car)} seat {Host.Me.transform.position}");
            Vector3 p = car.transform.position;
            o.WriteLine($"car at {p} fwd {car.transform.forward}");
            TreeBase tree = Thing<TreeBase>("Beech1", p + car.transform.forward * 20f, new Vector3(0.6f, 6f, 0.6f));
            Character small = World.AddCreature("Neck", p + car.transform.forward * 30f, 50f, 0.8f, 0.3f);
            for (int i = 0; i < 40; i++)
            {
                Engine.Press(KeyCode.W);
                Engine.Run(0.1f);
                o.WriteLine($"t{i} z {car.transform.position.z - p.z:F2} speed {Host.Speed(car):F2} tree {(tree ? tree.m_health : -1)} hits {(tree ? tree.Hits.Count : -1)} small {small.m_currentHealth}");
            }
            Engine.Release(KeyCode.W);
            o.WriteLine("end " + sw.ElapsedMilliseconds);
        }
    }
}
