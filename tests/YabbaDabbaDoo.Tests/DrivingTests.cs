using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    public class DrivingTests
    {
        private readonly ITestOutputHelper o;
        public DrivingTests(ITestOutputHelper o) { this.o = o; }

        [Fact]
        public void ProbeBoard()
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            World.Look(car.gameObject);
            o.WriteLine("hover: " + World.HoverText());
            o.WriteLine($"car pos {car.transform.position} rot {car.transform.eulerAngles} me {Host.Me.transform.position}");
            Host.Me.GetInventory().AddItem("BlackCore", 2);
            Host.Use(car.gameObject, alt: true);
            Host.Use(car.gameObject);
            o.WriteLine($"attached {Host.Me.IsAttached()} seat0 {car.SeatUser(0)} me {Host.Me.GetZDOID()} ctrl {Host.Me.GetDoodadController()} msgs {string.Join("|", Host.Me.m_messages)}");
            o.WriteLine($"me pos {Host.Me.transform.position} seat {car.m_seats[0].position}");
            Vector3 p = car.transform.position;
            Host.Hold(KeyCode.W, 4f);
            o.WriteLine($"after W: speed {Host.Speed(car)} fwd {Vector3.Dot(car.GetComponent<Rigidbody>().linearVelocity, car.transform.forward)} dist {(car.transform.position-p).magnitude} pos {car.transform.position} up {car.transform.up}");
            Engine.Press(KeyCode.LeftShift);
            Host.Hold(KeyCode.W, 3f);
            Engine.Release(KeyCode.LeftShift);
            o.WriteLine($"after Shift+W: speed {Host.Speed(car)} pos {car.transform.position}");
            Engine.Run(1f);
            o.WriteLine($"after coast 1s: speed {Host.Speed(car)}");
            Host.Hold(KeyCode.S, 1f);
            o.WriteLine($"after S 1s: fwd {Vector3.Dot(car.GetComponent<Rigidbody>().linearVelocity, car.transform.forward)}");
            Host.Hold(KeyCode.S, 3f);
            o.WriteLine($"after S 3 more: fwd {Vector3.Dot(car.GetComponent<Rigidbody>().linearVelocity, car.transform.forward)}");
            Engine.Run(2f);
            float yaw = car.transform.eulerAngles.y;
            Host.Hold(KeyCode.D, 1f);
            o.WriteLine($"turn on spot D 1s: yaw {yaw} -> {car.transform.eulerAngles.y} steer zdo {car.GetComponent<ZNetView>().GetZDO().GetFloat("ydd_steer")}");
            Host.Hold(KeyCode.W, 3f);
            Engine.Press(KeyCode.W);
            Host.Hold(KeyCode.A, 1f);
            Engine.Release(KeyCode.W);
            o.WriteLine($"turn W+A: yaw {car.transform.eulerAngles.y} speed {Host.Speed(car)}");
            Engine.Press(KeyCode.W); Engine.Press(KeyCode.LeftShift); Engine.Run(3f); Engine.Release(KeyCode.LeftShift);
            var rb = car.GetComponent<Rigidbody>();
            o.WriteLine($"before space: speed {Host.Speed(car)} fwd {Vector3.Dot(rb.linearVelocity, car.transform.forward)}");
            Engine.Press(KeyCode.Space); Engine.Press(KeyCode.D);
            Engine.Run(0.5f);
            o.WriteLine($"space+D 0.5: fwd {Vector3.Dot(rb.linearVelocity, car.transform.forward)} side {Vector3.Dot(rb.linearVelocity, car.transform.right)} hb {car.GetComponent<ZNetView>().GetZDO().GetBool("ydd_handbrake")} brake {car.GetComponent<ZNetView>().GetZDO().GetBool("ydd_brake")} attached {Host.Me.IsAttached()}");
            Engine.Release(KeyCode.Space); Engine.Release(KeyCode.D); Engine.Release(KeyCode.W);
            Engine.Run(1f);
            Host.Use(car.gameObject);
            o.WriteLine($"after E: attached {Host.Me.IsAttached()} seat0 {car.SeatUser(0)} me {Host.Me.transform.position} car {car.transform.position} local {car.transform.InverseTransformPoint(Host.Me.transform.position)}");
        }
    }
}
