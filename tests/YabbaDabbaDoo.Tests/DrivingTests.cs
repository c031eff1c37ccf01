/*
 * Drives the vehicle code end to end through the test host. Every test begins with Host.Start,
 * sometimes passing config text in bracketed sections. It then either builds a vehicle with
 * Host.Build or builds one and seats the local player as driver with Host.Drive. Players act
 * through World.Look and World.Interact or Host.Use, keys through Engine.Press, Engine.Release and
 * Host.Hold, and time through Engine.Frame and Engine.Run. The assertions read who holds each seat
 * by user id (SeatUser), whether players are attached, the rigid body's velocity, the vehicle's
 * ZDO values and owner, and each player's m_messages.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    // Jobs 3 to 7 (board, ride along, drive, get out, set upright) and the jump part of 16.
    public class DrivingTests
    {
        /// <summary>
        /// Prefab names for Host.Drive; the theory rows use them to run one test against each
        /// vehicle.
        /// </summary>
        private const string Car = CarPrefab.PrefabName, Bike = BikePrefab.PrefabName, Single = CarPrefab.SinglePrefabName;
        // The bike and the one-seat car run on the fuel Host.Drive puts in.
        private const string SameFuel = "[Bike]\nFuel Item = BlackCore\n[Single Seat Car]\nFuel Item = BlackCore\n";

        private static Player Me => Host.Me;
        private static long Id(Player p) => p.GetZDOID().UserID;
        /// <summary>
        /// A seat index gives an attach transform; the usable seat is the object holding the
        /// CarSeat above it, which is what Host.Use and World.Look are pointed at to claim that
        /// seat.
        /// </summary>
        private static GameObject SeatOf(FlintstoneCar car, int seat) => car.m_seats[seat].GetComponentInParent<CarSeat>().gameObject;
        private static Vector3 Velocity(FlintstoneCar car) => car.GetComponent<Rigidbody>().linearVelocity;
        /// <summary>
        /// Signed speed along the body's heading, so reversing reads negative (Job5 expects -4).
        /// </summary>
        private static float Along(FlintstoneCar car) => Vector3.Dot(Velocity(car), car.transform.forward);
        private static ZDO Zdo(FlintstoneCar car) => car.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// The local player's position in the car's own frame, with x across (negative on the
        /// driver's side) and z along, so exit spots compare the same whichever way the car faces.
        /// </summary>
        private static Vector3 Mine(FlintstoneCar car) => car.transform.InverseTransformPoint(Me.transform.position);

        /// <summary>
        /// Allows 1 cm, and the failure message shows both vectors.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");

        // Another player's client, standing on the passenger's side.
        private static Player Beside(FlintstoneCar car, string name) => World.AddPlayer(name, car.transform.TransformPoint(new Vector3(2f, 0f, 0f)), false);

        /// <summary>
        /// An axis-aligned box on the piece layer with a Piece component, centred on the given
        /// world point, used as a wall the vehicle cannot pass and as a spot a rider cannot step
        /// out onto.
        /// </summary>
        private static void Block(Vector3 at, Vector3 size)
        {
            GameObject go = new GameObject("wall") { layer = LayerMask.NameToLayer("piece") };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<Piece>();
        }

        [Fact]
        public void Job3_TheDriversSeat_IsClaimed_AndGivesControl()
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            World.Look(car.gameObject);
            string hover = World.HoverText();
            // The hover shows an empty tank, yet the driver's seat is still taken below, so
            // boarding needs no fuel.
            Assert.Contains("( Fuel 0/5 Black core )\n[<color=yellow><b>E</b></color>] Drive", hover);
            Assert.Contains("<b>U</b></color>] Move", hover);
            Host.Use(SeatOf(car, 0));

            Assert.Equal(Id(Me), car.SeatUser(FlintstoneCar.DriverSeat));
            Assert.True(Me.IsAttached());
            Near(car.m_seats[0].position, Me.transform.position);
            Assert.Same(car, Me.GetDoodadController());
            Assert.StartsWith("W: go (Shift: faster)", Me.m_messages.Last());
        }

        [Theory]
        [InlineData("far", "Too far")]
        [InlineData("heavy", "You are carrying too much to drive")]
        [InlineData("ward", null)]
        public void Job3_Boarding_IsRefused(string why, string said)
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            // Access is granted in every case but ward. The far and heavy cases therefore fail for
            // their own reason with one message and no flash, while the ward case gives no message
            // and one flash.
            PrivateArea ward = World.SetWard(car.transform.position, 10f, why != "ward");
            if (why == "far") Me.transform.position = car.transform.TransformPoint(new Vector3(-5f, 0f, 0f));
            Me.m_encumbered = why == "heavy";
            // The body is used, not a seat object; while the driver's seat is free the body offers
            // it, as Job3's hover reads Drive.
            Host.Use(car.gameObject);

            Assert.False(Me.IsAttached());
            Assert.Equal(0L, car.SeatUser(0));
            Assert.Equal(said, Me.m_messages.SingleOrDefault());
            Assert.Equal(said == null ? 1 : 0, ward.m_flashes);
            if (why == "heavy")
            {
                // Only the driver must travel light.
                Host.Use(SeatOf(car, 1));
                Assert.Equal(Id(Me), car.SeatUser(1));
            }
        }

        [Fact]
        public void Job4_ASecondPlayer_RidesAlong_AHeldSeatIsRefused()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            Player p2 = Beside(car, "P2"), p3 = Beside(car, "P3");
            World.Look(car.gameObject, p2);
            World.Look(car.gameObject, p3);
            Assert.Contains("] Ride along", World.HoverText(p2));
            Assert.True(World.Interact(p2));
            // P3 also uses the body, but both seats are now held, so P3 is told In use and stays
            // standing.
            World.Interact(p3);

            Assert.Equal(Id(p2), car.SeatUser(FlintstoneCar.PassengerSeat));
            Assert.True(p2.IsAttached());
            Assert.False(p3.IsAttached());
            Assert.Equal("In use", p3.m_messages.Single());
            // The assertion takes the car's forward as world +z: one second of W must carry it
            // past z = 2, with P2 carried along on seat 1.
            Host.Hold(KeyCode.W, 1f);
            Assert.True(car.transform.position.z > 2f);
            Near(car.m_seats[1].position, p2.transform.position);
        }

        // The owner's verdict (RPC_Claim) on a claim made after P2 rode along and got out without its
        // client letting the seat go.
        [Theory]
        [InlineData("walked off", 1, true)]
        [InlineData("left the world", 1, true)]
        [InlineData("free driver's seat", 0, true)]
        [InlineData("P2 keeps the other seat", 0, false)]
        [InlineData("no such seat", 2, false)]
        public void TheOwnersVerdict_OnAClaim(string how, int seat, bool granted)
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            Player p2 = Beside(car, "P2"), asker = Beside(car, "P3");
            World.Look(SeatOf(car, 1), p2);
            // Sits P2 in seat 1 and stands them up again; the seat still reads as P2's, which is
            // the held but empty seat every case starts from.
            World.Interact(p2);
            World.Interact(p2);
            Assert.False(p2.IsAttached());
            Assert.Equal(Id(p2), car.SeatUser(1));
            if (how == "walked off") p2.transform.position += Vector3.forward * 20f;
            if (how == "left the world") Object.Destroy(p2.gameObject);
            // In this case P2 itself asks for the driver's seat while still holding seat 1.
            if (how.StartsWith("P2")) asker = p2;
            Engine.Frame();
            // Seat 2 has no object to look at, so the claim goes straight to the ydd_Claim RPC
            // with the seat index and the asker's user id.
            if (seat > 1) car.GetComponent<ZNetView>().InvokeRPC("ydd_Claim", seat, Id(asker));
            else
            {
                World.Look(SeatOf(car, seat), asker);
                World.Interact(asker);
            }

            // Walked off and left the world free seat 1 for P3, and the free driver's seat goes to
            // P3. P2 asking for seat 0 while holding seat 1 is refused and told In use. Seat 2 is
            // refused with no message.
            Assert.Equal(granted, asker.IsAttached());
            // Seat 2 does not exist, so that row checks that the driver's seat stayed empty.
            Assert.Equal(granted ? Id(asker) : 0L, car.SeatUser(seat == 1 ? 1 : 0));
            Assert.Equal(asker == p2, asker.m_messages.Contains("In use"));
            // The driver's grant hands the ride to the new driver's client.
            Assert.Equal(seat == 0 && granted ? Id(asker) : Id(Me), Zdo(car).GetOwner());
        }

        [Fact]
        public void Job5_WReachesCruise_SpaceSlides_SBrakesThenReverses()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            Host.Hold(KeyCode.W, 2.5f);
            // xUnit's precision argument rounds to one decimal place, so about 7.95 to 8.05
            // passes: the cruise speed after 2.5 s of W is 8 m/s.
            Assert.Equal(8f, Along(car), 1);
            Engine.Press(KeyCode.LeftShift);
            Host.Hold(KeyCode.W, 1.2f);
            Engine.Release(KeyCode.LeftShift);
            // Another 1.2 s of W with Shift held lifts the speed to 13 m/s.
            Assert.Equal(13f, Along(car), 1);
            Engine.Press(KeyCode.Space);
            Host.Hold(KeyCode.D, 0.6f);
            // Space held with D sets both brake flags and puts steer at 1, while the body slides
            // toward its left faster than 2.5 m/s.
            Assert.True(Zdo(car).GetBool("ydd_handbrake") && Zdo(car).GetBool("ydd_brake"));
            Assert.Equal(1f, Zdo(car).GetFloat("ydd_steer"));
            Assert.True(Vector3.Dot(Velocity(car), car.transform.right) < -2.5f);
            Engine.Release(KeyCode.Space);
            Host.Hold(KeyCode.S, 0.3f);
            // 0.3 s of S brakes the car to between 4 and 7 m/s; 2.5 s more stops it and reverses
            // it to -4 m/s.
            Assert.InRange(Along(car), 4f, 7f);
            Host.Hold(KeyCode.S, 2.5f);
            Assert.Equal(-4f, Along(car), 1);
        }

        [Theory]
        [InlineData(Car, false, 2.5f, 1f, 5f)] // coasting slows 3 m/s each second
        [InlineData(Bike, true, 3f, 0f, 11f)]
        [InlineData(Single, false, 2.5f, 0f, 8f)]
        public void TheDrive_ReachesItsSpeedsAtItsRates(string prefab, bool shift, float hold, float coast, float speed)
        {
            Host.Start(SameFuel);
            FlintstoneCar car = Host.Drive(prefab);
            if (shift) Engine.Press(KeyCode.LeftShift);
            Host.Hold(KeyCode.W, hold);
            Engine.Release(KeyCode.LeftShift);
            Engine.Run(coast);
            // The car cruises at 8 m/s and coasts 1 s down to 5. The bike with Shift reaches 11 in
            // 3 s, and the one-seat car cruises at 8. All within 0.3 m/s.
            Assert.Equal(speed, Along(car), 0.3f);
        }

        [Fact]
        public void Turning_OnTheSpot_AndTheBikeLeansAndLiftsItsFront()
        {
            Host.Start(SameFuel);
            FlintstoneCar car = Host.Drive();
            Host.Hold(KeyCode.D, 1f);
            // From standstill, one second of D turns the car 25 to 35 degrees without W.
            Assert.InRange(car.transform.eulerAngles.y, 25f, 35f);
            Host.Start(SameFuel);
            Transform lean = Host.Drive(Bike).m_leanPivot;
            Engine.Press(KeyCode.W);
            Host.Hold(KeyCode.D, 2f);
            // Euler angles come back in 0 to 360, so 328 to 340 about z is a lean of 20 to 32
            // degrees in the negative sense.
            Assert.InRange(lean.localRotation.eulerAngles.z, 328f, 340f);
            Host.Hold(KeyCode.Space, 1f);
            Engine.Release(KeyCode.W);
            // Likewise, 320 to 330 about x is 30 to 40 degrees of pitch in the negative sense,
            // from Space with W still pressed.
            Assert.InRange(lean.localRotation.eulerAngles.x, 320f, 330f);
        }

        [Theory]
        [InlineData(1f, 7.5f, 8.5f)]
        [InlineData(0f, 0f, 3f)]
        public void HillPower_KeepsTheSpeedUpASteepSlope(float power, float low, float high)
        {
            Host.Start("[Two Seat Car]\nHill Power = " + power + "\n");
            FlintstoneCar car = Host.Drive();
            // The ground is flat up to z = 4, then rises 0.9 m per metre (about 42 degrees); at z
            // = 10 it is 5.4 m up.
            World.Ground.GetComponent<TerrainCollider>().Height = (x, z) => Mathf.Max(0f, (z - 4f) * 0.9f);
            Host.Hold(KeyCode.W, 3f);
            // With Hill Power 1 the car holds close to its 8 m/s cruise up the slope; with 0 it
            // manages at most 3 m/s.
            Assert.InRange(Along(car), low, high);
        }

        // 3 m of water: Drive On Water keeps the wheels on the surface at 0.7 of cruise; without it, or
        // on the bike, which has no such setting, the body stalls and floats.
        [Theory]
        [InlineData(Car, true, 5.6f)]
        [InlineData(Car, false, 0f)]
        [InlineData(Bike, false, 0f)]
        public void DeepWater_IsDrivenOnOrStallsAndFloats(string prefab, bool onWater, float speed)
        {
            Host.Start(SameFuel + "[Two Seat Car]\nDrive On Water = " + onWater + "\n");
            FlintstoneCar car = Host.Drive(prefab);
            World.SetWaterLevel(3f);
            Host.Hold(KeyCode.W, 3f);
            Assert.Equal(speed, Host.Speed(car), 0.3f);
            // Driven on the water, the centre of mass sits 0 to 0.5 m above the 3 m surface;
            // stalled and floating, it sits from 0.8 m below the surface up to level with it.
            Assert.InRange(car.GetComponent<Rigidbody>().worldCenterOfMass.y, onWater ? 3f : 2.2f, onWater ? 3.5f : 3f);
        }

        [Fact]
        public void AStuckVehicleHops_AndAnOverturnedOneLetsItsDriverGo()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            // A wall 3 m ahead, 6 m wide, 3 m tall and 0.4 m thick, standing on the car's level.
            Block(car.transform.position + new Vector3(0f, 1.5f, 3f), new Vector3(6f, 3f, 0.4f));
            float highest = 0f;
            Engine.Press(KeyCode.W);
            // The loop's iterator runs Engine.Frame after each body, so 150 frames are stepped and
            // the height is sampled before each. The highest point must fall between 0.3 and 1 m,
            // and the driver must still be seated.
            for (int i = 0; i < 150; i++, Engine.Frame()) highest = Mathf.Max(highest, car.transform.position.y);
            Assert.InRange(highest, 0.3f, 1f);
            Assert.True(Me.IsAttached());

            // Held on its roof (the ride's own roll puts a free one back on its rollers).
            for (int i = 0; i < 45; i++, Engine.Frame()) car.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
            // After 45 frames held on its roof, the driver is off and the seat cleared once W is
            // released.
            Engine.Release(KeyCode.W);
            Assert.False(Me.IsAttached());
            Assert.Null(Me.GetDoodadController());
            Assert.Equal(0L, car.SeatUser(0));
        }

        [Fact]
        public void Job6_GettingOut_FreesTheSeat_AndSetsTheRiderBesideTheBody_OrOnTheRoof()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            // Using the body while driving gets the driver out, landing 1.65 m to the car's left,
            // 0.05 m up and 0.15 m back.
            Host.Use(car.gameObject);
            Assert.False(Me.IsAttached());
            Assert.Null(Me.GetDoodadController());
            Assert.Equal(0L, car.SeatUser(0));
            Near(new Vector3(-1.65f, 0.05f, -0.15f), Mine(car));

            // The passenger steps out to the right; the seat goes once they are seen off it.
            Host.Use(SeatOf(car, 1));
            Host.Use(car.gameObject);
            Near(new Vector3(1.65f, 0.05f, -0.15f), Mine(car));
            Engine.Run(2f);
            Assert.Equal(0L, car.SeatUser(1));

            // A cliff over the sea on the driver's side: water far below is no footing, so the other side.
            World.Ground.GetComponent<TerrainCollider>().Height = (x, z) => car.transform.InverseTransformPoint(new Vector3(x, 0f, z)).x < -1.4f ? -20f : 0f;
            // Ground more than 1.4 m to the car's left drops to -20 m, below water at -10. The two
            // Uses board and get out again, and the rider lands on the right.
            World.SetWaterLevel(-10f);
            Host.Use(car.gameObject);
            Host.Use(car.gameObject);
            Near(new Vector3(1.65f, 0.05f, -0.15f), Mine(car));

            // Nothing clear beside, behind or in front: on the roof.
            Host.Use(car.gameObject);
            // The side walls span 1.2 to 2.8 m out, covering the 1.65 m exits. The front and back
            // walls span 2.05 to 3.25 m. All are 4 m tall, from the car's level up.
            foreach (float x in new[] { -2f, 2f }) Block(car.transform.TransformPoint(new Vector3(x, 2f, 0f)), new Vector3(1.6f, 4f, 8f));
            foreach (float z in new[] { -2.65f, 2.65f }) Block(car.transform.TransformPoint(new Vector3(0f, 2f, z)), new Vector3(6f, 4f, 1.2f));
            Host.Use(car.gameObject);
            // With every ground spot blocked, the rider lands 0.1 m above the body's top
            // (m_bodyMax.y), centred over it.
            Near(new Vector3(0f, car.m_bodyMax.y + 0.1f, 0f), Mine(car));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Job7_AnOverturnedEmptyCar_IsRightedAtItsHeading(bool access)
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            World.SetWard(car.transform.position, 10f, access);
            // Lifted 1.7 m and turned onto its roof (180 degrees about z) at a 30 degree heading.
            car.transform.SetPositionAndRotation(car.transform.position + Vector3.up * 1.7f, Quaternion.Euler(0f, 30f, 180f));
            World.Look(car.gameObject);
            Assert.Contains("] Set it back on its rollers", World.HoverText());
            Host.Use(car.gameObject);

            Assert.False(Me.IsAttached());
            // In a ward without access it stays on its roof.
            Assert.Equal(access ? 1f : -1f, car.transform.up.y, 0.1f);
            // Righting keeps the 30 degree heading, to one decimal place.
            if (access) Assert.Equal(30f, car.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void Job16_JumpKeepsTheDriverSeated_ButStandsAPassengerUp()
        {
            Host.Start();
            FlintstoneCar car = Host.Drive();
            // A short press of Space while driving jumps without unseating the driver.
            Host.Hold(KeyCode.Space, 0.1f);
            Assert.True(Me.IsAttached());
            Assert.Equal(Id(Me), car.SeatUser(0));
            Host.Use(car.gameObject);
            // Getting out and taking seat 1 makes Me a passenger, and the same short Space press
            // then stands them up.
            Host.Use(SeatOf(car, 1));
            Host.Hold(KeyCode.Space, 0.1f);
            Assert.False(Me.IsAttached());
        }
    }
}
