/*
 * Exercises the car's fuel and its chest through the test host. It checks the hover gauge and the
 * Shift + E prompt, refuelling from the bag and the hotbar, burn in proportion to distance, the
 * capacity cap, coasting without burn, an empty tank, refuelling from the chest, the chest lid and
 * chest refusals, and a config with no fuel item. Each test starts a fresh game with Host.Start,
 * then builds the car or takes its seat. The small helpers read the last message, the hover text,
 * the car's chest and the fuel value stored in the ZDO.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    public class FuelAndChestTests
    {
        /// <summary>
        /// The item token that CountItems compares against, whereas AddItem and UseItem are given
        /// the prefab name "BlackCore".
        /// </summary>
        private const string Core = "$item_blackcore";

        /// <summary>
        /// Returns null when the player has received no message yet.
        /// </summary>
        private static string Said(Player player) => player.m_messages.LastOrDefault();

        private static string Hover(FlintstoneCar car)
        {
            World.Look(car.gameObject);
            return World.HoverText();
        }

        private static Container Chest(FlintstoneCar car) => car.GetComponentInChildren<Container>();

        /// <summary>
        /// The networked copy of the fuel under "ydd_fuel" (0 when unset), which is compared with
        /// car.Fuel to measure how far behind it lags.
        /// </summary>
        private static float Stored(FlintstoneCar car) => car.GetComponent<ZNetView>().GetZDO().GetFloat("ydd_fuel", 0f);

        // Holds W for the given time; returns the metres the car went until the throttle let go.
        private static float DriveFor(FlintstoneCar car, float seconds)
        {
            Vector3 from = car.transform.position;
            Host.Hold(KeyCode.W, seconds);
            // One more frame after the key is released, so the position read next includes that
            // frame's motion.
            Engine.Frame();
            // Straight-line distance from start to end, which matches the path only while the car
            // drives straight ahead.
            return Vector3.Distance(from, car.transform.position);
        }

        [Fact]
        public void Job10_Fuel_GaugeShiftEHotbarAnswersAndBurnByDistance()
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            // A new car is empty, and the gauge shows fuel against the default capacity of 5.
            Assert.Contains("( Fuel 0/5 Black core )", Hover(car));
            Assert.Contains("Shift + E</b></color>] Add Black core", Hover(car));

            // Shift + E with no fuel in the bag only answers; the tank stays at 0.
            Host.Use(car.gameObject, alt: true);
            Assert.Equal("Out of Black core", Said(Host.Me));
            Assert.Equal(0f, car.Fuel);

            Inventory bag = Host.Me.GetInventory();
            bag.AddItem("BlackCore", 6);
            bag.AddItem("Resin", 1);
            // Six cores: four Shift uses add 4, and the hotbar use below adds the fifth, so one
            // core is left.
            for (int i = 0; i < 4; i++) Host.Use(car.gameObject, alt: true);
            Assert.Equal("Added Black core", Said(Host.Me));
            Assert.True(World.UseItem(Host.Me, "BlackCore"));
            Assert.Equal(5f, car.Fuel);
            Assert.Equal(1, bag.CountItems(Core));
            Host.Use(car.gameObject, alt: true);
            Assert.Equal("It's full", Said(Host.Me));
            // Resin is not the fuel item, so using it is refused and nothing is taken.
            Assert.False(World.UseItem(Host.Me, "Resin"));
            Assert.Equal("That won't work", Said(Host.Me));
            Assert.Equal(1, bag.CountItems(Core));
            Assert.Equal(1, bag.CountItems("$item_resin"));
            Assert.Contains("( Fuel 5/5 Black core )", Hover(car));

            Host.Use(car.gameObject);
            float metres = DriveFor(car, 3f);
            Assert.True(metres > 10f, $"drove {metres} m");
            // At the default of 1500 m per unit, 30 m driven should burn 0.02 fuel, and the burn
            // must fall within ±2% of that.
            Assert.InRange(5f - car.Fuel, metres / 1500f * 0.98f, metres / 1500f * 1.02f);
        }

        [Fact]
        public void Job13_Chest_LidFollowsUse_AndIsRefusedWhileAnotherDrives()
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            Container chest = Chest(car);
            Player other = World.AddPlayer("Other", Host.Me.transform.position + Host.Me.transform.forward, false);
            World.Look(chest.gameObject, other);
            // The lid starts shut: the closed model is active and the open one hidden.
            Assert.True(chest.m_closed.activeSelf);
            Assert.False(chest.m_open.activeSelf);

            World.Interact(other);
            Engine.Frame();
            Assert.Same(other, chest.OpenedBy);
            Assert.True(chest.m_open.activeSelf);
            Assert.False(chest.m_closed.activeSelf);
            // A second interact by the same player closes the chest and switches the models back.
            World.Interact(other);
            Engine.Frame();
            Assert.False(chest.IsInUse());
            Assert.False(chest.m_open.activeSelf);
            Assert.True(chest.m_closed.activeSelf);

            // Once the local player sits in the driver's seat, the chest refuses the other player
            // with "In use".
            Host.Use(car.gameObject);
            Assert.True(Host.Me.IsAttached());
            Assert.True(World.Interact(other));
            Assert.False(chest.IsInUse());
            Assert.Equal("In use", Said(other));

            // Leaving the seat frees the chest again.
            Host.Use(car.gameObject);
            Assert.False(Host.Me.IsAttached());
            World.Interact(other);
            Assert.Same(other, chest.OpenedBy);
        }

        [Fact]
        public void Capacity_FillIsCappedAndAnOverFullTankIsKeptButFull()
        {
            Host.Start();
            // Drive adds two cores but refuels only once, so the tank starts at 1.
            FlintstoneCar car = Host.Drive();
            DriveFor(car, 3f);
            float left = car.Fuel;
            // 3 s of throttle burns 0.01–0.03, which is about 15–45 m at 1500 m per unit.
            Assert.InRange(left, 0.97f, 0.99f);
            // Burn reaches the ZDO a hundredth at a time.
            Assert.InRange(Stored(car) - left, 0f, 0.0101f);
            // At least one hundredth has been written to the ZDO, so the stored value is below 1.
            Assert.True(Stored(car) < 0.9901f);
            Host.Use(car.gameObject);
            Host.Me.GetInventory().AddItem("BlackCore", 4);
            for (int i = 0; i < 4; i++) Host.Use(car.gameObject, alt: true);
            // Short of 5 by the burn, and one more item is capped at 5.
            Assert.Equal(left + 4f, car.Fuel, 4);
            Host.Use(car.gameObject, alt: true);
            // The fifth core fills the tank to 5, not 5.98, and it is still used up.
            Assert.Equal(5f, car.Fuel);
            Assert.Equal(0, Host.Me.GetInventory().CountItems(Core));

            // A lowered capacity does not cut the tank back; it counts as full and takes nothing in.
            MainConfig.Car.FuelCapacity.Value = 3;
            Chest(car).GetInventory().AddItem("BlackCore", 2);
            Host.Me.GetInventory().AddItem("BlackCore", 1);
            Host.Use(car.gameObject, alt: true);
            // Long enough for the chest refuel to run, as it does in the chest test, yet the chest
            // keeps both cores.
            Engine.Run(2.1f);
            Assert.Equal("It's full", Said(Host.Me));
            Assert.Equal(5f, car.Fuel);
            Assert.Contains("( Fuel 5/3 Black core )", Hover(car));
            Assert.Equal(2, Chest(car).GetInventory().CountItems(Core));
            Assert.Equal(1, Host.Me.GetInventory().CountItems(Core));
        }

        [Fact]
        public void Burn_NoneCoasting_AndAnEmptyTankOnlyRollsAndBrakes()
        {
            // With 10 m per fuel, one second of driving burns a clearly measurable amount.
            Host.Start("[Two Seat Car]\nDistance Per Fuel = 10\n");
            FlintstoneCar car = Host.Drive();
            DriveFor(car, 1f);

            float fuel = car.Fuel;
            // Rolling without throttle, still above 1 m/s, burns nothing.
            Engine.Run(0.5f);
            Assert.True(Host.Speed(car) > 1f);
            Assert.Equal(fuel, car.Fuel);

            // Held on until the tank is dry: a warning, and the throttle no longer pulls.
            Engine.Press(KeyCode.W);
            // Capped at 600 frames so that a tank which never empties cannot hang the test.
            for (int i = 0; i < 600 && car.Fuel > 0f; i++) Engine.Frame();
            Engine.Run(0.1f);
            Assert.Equal(0f, car.Fuel);
            // The last step writes exactly 0 to the ZDO, not a value left a hundredth above it.
            Assert.Equal(0f, Stored(car));
            Assert.Equal("Out of Black core", Said(Host.Me));
            float rolling = Host.Speed(car);
            Engine.Run(0.5f);
            Engine.Release(KeyCode.W);
            // With the throttle still held, the car loses 1–2 m/s in 0.5 s: it only rolls.
            Assert.InRange(rolling - Host.Speed(car), 1f, 2f);
            // Braking alone still brings an empty car to a stop.
            Host.Hold(KeyCode.S, 3f);
            Assert.True(Host.Speed(car) < 0.1f, $"speed {Host.Speed(car)}");
        }

        [Fact]
        public void RefuelFromChest_TakesWholeUnitsOfTheFuelOnly_NeverWhileOpen_OrWhenOff()
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            Container chest = Chest(car);
            Player other = World.AddPlayer("Other", Host.Me.transform.position + Host.Me.transform.forward, false);
            World.Look(chest.gameObject, other);
            // The other player opens the chest before the items go in, so the car cannot take from
            // it while it is open.
            World.Interact(other);
            chest.GetInventory().AddItem("BlackCore", 7);
            chest.GetInventory().AddItem("Resin", 3);
            Engine.Run(2.1f);
            Assert.Equal(0f, car.Fuel);

            // Closing the chest lets the car take whole cores up to 5: 7 → 2, and the resin is
            // untouched.
            World.Interact(other);
            Engine.Run(2.1f);
            Assert.Equal(5f, car.Fuel);
            Assert.Equal(2, chest.GetInventory().CountItems(Core));
            Assert.Equal(3, chest.GetInventory().CountItems("$item_resin"));

            // Less than a whole unit of room: nothing is taken.
            Host.Use(car.gameObject);
            DriveFor(car, 1f);
            // One second of driving leaves less than one unit of room in the tank.
            Assert.InRange(car.Fuel, 4.99f, 4.999f);
            // With under a unit of room, no core is taken from the chest.
            Engine.Run(2.1f);
            Assert.Equal(2, chest.GetInventory().CountItems(Core));

            // A new game with chest refuelling turned off in the config; cores in the chest stay
            // there.
            Host.Start("[Two Seat Car]\nRefuel From Chest = false\n");
            car = Host.Build();
            Chest(car).GetInventory().AddItem("BlackCore", 2);
            Engine.Run(2.1f);
            Assert.Equal(0f, car.Fuel);
        }

        [Theory]
        [InlineData("None", false)]
        [InlineData("Pebble", true)]
        public void NoFuelItem_DrivesFree(string item, bool warned)
        {
            // "None" turns fuel off without a log line, and an unknown item name is logged; in
            // both cases the gauge and the Shift prompt are hidden and the car drives freely.
            Host.Start("[Two Seat Car]\nFuel Item = " + item + "\n");
            FlintstoneCar car = Host.Build();
            Assert.DoesNotContain("Fuel", Hover(car));
            Assert.DoesNotContain("Shift", Hover(car));
            Host.Use(car.gameObject);
            Assert.True(DriveFor(car, 2f) > 5f);
            Assert.DoesNotContain(Host.Me.m_messages, m => m.StartsWith("Out of"));
            Assert.Equal(warned, Host.Logged("Unknown fuel item: Pebble"));
        }
    }
}
