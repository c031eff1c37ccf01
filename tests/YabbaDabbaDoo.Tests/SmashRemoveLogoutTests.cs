/*
 * Tests what the moving car breaks, strikes or stops at, when it may be removed, and where a
 * seated player is put on logout. Obstacles are bare GameObjects with a box collider and a game
 * component, placed along the car's forward path by Ahead. Drive holds W for a number of 60-frame
 * seconds and returns the lowest speed after start-up, which shows how much each blow slows the
 * car. Settings are given as Two Seat Car lines through Seated.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    public class SmashRemoveLogoutTests
    {
        // Something of the world as the game has it: a box collider standing on the ground, on a layer, with its component.
        private static T Thing<T>(string name, Vector3 at, Vector3 size, string layer = "static_solid") where T : Component
        {
            // The layer is set by name. "piece" marks building pieces, which the wall tests use as
            // things that stand.
            GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = at;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            // Raising the centre by half the height puts the box's base on the given point.
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            return go.AddComponent<T>();
        }

        // Up to speed in well under a second, for the rule tests.
        private const string Quick = "Acceleration = 20\n";

        // Starts with the given Two Seat Car settings and takes the driver's seat of a new car.
        private static FlintstoneCar Seated(string settings = "")
        {
            Host.Start("[Two Seat Car]\n" + settings);
            return Host.Drive();
        }

        // Holds W (with Shift: full speed) for the time; the lowest speed once past the first two seconds.
        private static float Drive(FlintstoneCar car, float seconds, bool run = false)
        {
            // Starts at float.MaxValue, so a run that never passes frame 120 (two seconds or less)
            // returns MaxValue.
            float lowest = float.MaxValue;
            Engine.Press(KeyCode.W);
            if (run) Engine.Press(KeyCode.LeftShift);
            // Sixty frames per second: 4.5 s gives 270 frames.
            for (int frame = 0; frame < seconds * 60f; frame++)
            {
                Engine.Frame();
                // Frames 0 to 120 are start-up and are left out of the lowest speed.
                if (frame > 120) lowest = Mathf.Min(lowest, Host.Speed(car));
            }
            Engine.Release(KeyCode.W);
            Engine.Release(KeyCode.LeftShift);
            return lowest;
        }

        // Ahead of the car, or beside its path with the near side just outside the body (x: +1 right, -1 left).
        private static Vector3 Ahead(FlintstoneCar car, float z, float side = 0f, float halfWidth = 0f) =>
            car.transform.position + new Vector3(side * (car.m_bodyMax.x + 0.05f + halfWidth), 0f, z);

        [Fact]
        public void DrivenAtSmashSpeed_BreaksTreeRockAndBush_RunsOverACreature_StopsAtABuilding()
        {
            FlintstoneCar car = Seated("Run Over Creatures = true\n");
            TreeBase tree = Thing<TreeBase>("Beech1", Ahead(car, 12f), new Vector3(0.6f, 6f, 0.6f));
            MineRock rock = Thing<MineRock>("rock4_forest", Ahead(car, 18f), new Vector3(2f, 1.5f, 2f));
            Destructible bush = Thing<Destructible>("Bush01", Ahead(car, 24f), new Vector3(1f, 1f, 1f));
            // The boar stands beside the path, just clear of the body by 5 cm plus its 0.3 m
            // radius, yet it must still be run over.
            Character boar = World.AddCreature("Boar", Ahead(car, 30f, 1f, 0.3f), 50f);
            Piece wall = Thing<Piece>("stone_wall_2x1", Ahead(car, 36f), new Vector3(4f, 2f, 0.5f), "piece");
            wall.gameObject.AddComponent<WearNTear>();

            float lowest = Drive(car, 4.5f);

            Assert.True(tree == null && rock == null && bush == null);
            Assert.True(boar.IsDead());
            // Each blow takes 6% off the 8 m/s cruise.
            Assert.InRange(lowest, 6.5f, 7.6f);

            // The building piece is no smashable thing: it stands and stops the car.
            Drive(car, 1f);
            Assert.True(wall != null);
            // The wall's near face is at 35.75 (36 less half its 0.5 m depth). The car is held
            // back from it with its position between 33 and 34.
            Assert.InRange(car.transform.position.z, 33f, 34f);
            Assert.True(Host.Speed(car) < 0.5f);
        }

        [Fact]
        public void RemovingTheCar_RefusedWhileAnySeatIsTaken()
        {
            FlintstoneCar car = Seated();
            // A second player 4.4 m to the right looks at the car and interacts, which seats them.
            Player other = World.AddPlayer("Other", Host.Me.transform.position + Vector3.right * 4.4f, false);
            World.Look(car.gameObject, other);
            Assert.True(World.Interact(other));
            Assert.False(car.GetComponent<Piece>().TryRemove());
            // The driver gets out; the passenger still sits.
            Host.Use(car.gameObject);
            Assert.False(Host.Me.IsAttached());
            Assert.False(car.GetComponent<Piece>().TryRemove());

            // A second car 3 m to the left, with no one aboard, can be removed. After a frame
            // Unity's overloaded == reports it as null while the first car remains.
            FlintstoneCar empty = Host.Build(right: -3f);
            Assert.True(empty.GetComponent<Piece>().TryRemove());
            Engine.Frame();
            Assert.True(empty == null && car != null);
        }

        [Fact]
        public void LoggingOutSeated_SavesAFreeSpotBesideTheCar_StandingTheirOwnPlace()
        {
            FlintstoneCar car = Seated();
            World.Logout();
            // Beside the driver's (left) side, on the ground, level with the seat.
            Vector3 seat = car.transform.InverseTransformPoint(car.m_seats[0].position);
            Vector3 spot = car.transform.InverseTransformPoint(World.Profile.m_logoutPoint);
            // At least 0.45 m past the body's left edge and no more than 2 m out, near ground
            // level, and level with the seat to within 0.01.
            Assert.InRange(spot.x, -2f, car.m_bodyMin.x - 0.45f);
            Assert.InRange(spot.y, -0.1f, 0.2f);
            Assert.Equal(seat.z, spot.z, 2);

            // Out and driven for half a second: logging out while standing saves the player's own
            // position.
            Host.Use(car.gameObject);
            Host.Hold(KeyCode.W, 0.5f);
            World.Logout();
            Assert.Equal(Host.Me.transform.position, World.Profile.m_logoutPoint);
        }

        [Fact]
        public void LoggingOutSeated_BesideAWall_SavesTheSpotOnTheOtherSide()
        {
            FlintstoneCar car = Seated();
            Transform body = car.transform;
            // The 1.4 m thick wall spans from 0.4 to 1.8 m past the left edge, covering the spot
            // the left side would give, so the spot goes to the right side instead.
            Thing<Piece>("stone_wall_4x2", body.TransformPoint(new Vector3(car.m_bodyMin.x - 1.1f, 0f, 0f)),
                new Vector3(1.4f, 3f, 4f), "piece");
            World.Logout();
            Vector3 spot = body.InverseTransformPoint(World.Profile.m_logoutPoint);
            Assert.InRange(spot.x, car.m_bodyMax.x + 0.45f, 2f);
            Assert.InRange(spot.y, -0.1f, 0.2f);
        }

        [Fact]
        public void Smashable_TreesLogsRocksAndDestructiblesNamedLikeRocksStumpsOrBushes()
        {
            FlintstoneCar car = Seated(Quick + "Cruise Speed = 12\n");
            // Low things the car drives over, so every one is struck in turn.
            var things = new (string Name, Breakable Thing)[]
            {
                ("Beech_small1", null), ("beech_log", null), ("rock1", null), ("rock3_mountain", null),
                ("YggaShoot_small1", null), ("Rock_3(Clone)", null), ("StoneBlock", null), ("Boulder", null),
                ("Pinetree_01_Stub", null), ("Bush02_en", null), ("shrub_2", null), ("barrel", null), ("Pickable_Flint", null),
            };
            Vector3 low = new Vector3(1f, 0.45f, 1f);
            for (int i = 0; i < things.Length; i++)
            {
                // Spaced 2 m apart starting 8 m ahead, so the last one is at 32 m.
                Vector3 at = Ahead(car, 8f + 2f * i);
                string name = things[i].Name;
                things[i].Thing = i switch
                {
                    0 => Thing<TreeBase>(name, at, low),
                    1 => Thing<TreeLog>(name, at, low),
                    2 => Thing<MineRock>(name, at, low),
                    3 => Thing<MineRock5>(name, at, low),
                    _ => Thing<Destructible>(name, at, low),
                };
                // Health too high to break, so every thing stays to count its hits.
                things[i].Thing.m_health = 100000f;
            }
            ((Destructible)things[4].Thing).m_destructibleType = DestructibleType.Tree;

            Drive(car, 3.5f);

            Assert.True(car.transform.position.z > 8f + 2f * things.Length);
            // Equal compares the sequences, so exactly the first eleven are struck, in order, and
            // the barrel and the pickable are not.
            Assert.Equal(things.Take(11).Select(t => t.Name), things.Where(t => t.Thing.Hits.Count > 0).Select(t => t.Name));
        }

        [Fact]
        public void RunOver_KillsOnlyWildCreaturesShorterAndNarrowerThanTheCar()
        {
            FlintstoneCar car = Seated(Quick + "Run Over Creatures = true\nCruise Speed = 12\n");
            // Beside the car's 1.65 m high, 1.9 m wide body: upright, or lying along the path (length for height).
            Character Beside(string name, float z, float height, float radius, bool lying = false)
            {
                Character creature = World.AddCreature(name, Ahead(car, z, 1f, radius), 50f, height, radius);
                // Direction 2 lays the capsule along z, the car's path.
                if (lying) ((CapsuleCollider)creature.GetCollider()).direction = 2;
                return creature;
            }
            Character boar = Beside("Boar", 10f, 1f, 0.3f);
            Character deer = Beside("Deer", 13f, 1.6f, 0.5f);
            Character serpent = Beside("Serpent", 16f, 1.8f, 0.4f, lying: true);
            Character wolf = Beside("Wolf", 19f, 1f, 0.3f);
            wolf.m_tamed = true;
            Character boss = Beside("Eikthyr", 22f, 1f, 0.3f);
            boss.m_boss = true;
            // At 1.7 m the troll is taller than the 1.65 m body.
            Character troll = Beside("Troll", 25f, 1.7f, 0.3f);
            Character lox = Beside("Lox", 28f, 2f, 0.5f, lying: true);
            Player other = World.AddPlayer("Other", Ahead(car, 31f, 1f, 0.4f), false);

            Drive(car, 3.5f);

            Assert.True(car.transform.position.z > 34f);
            Assert.All(new[] { boar, deer, serpent }, c => Assert.True(c.IsDead()));
            // An empty m_hits means the spared ones were not struck at all.
            Assert.All(new Character[] { wolf, boss, troll, lox, other }, c => Assert.Empty(c.m_hits));
        }

        [Theory]
        [InlineData("", false, true, false)]
        [InlineData("Run Over Creatures = true\nSmash Speed = 9\n", false, false, false)]
        [InlineData("Run Over Creatures = true\nSmash Speed = 9\n", true, true, true)]
        [InlineData("Run Over Creatures = true\nSmash Trees And Stone = false\n", false, false, true)]
        public void SmashSettings_DecideWhatBreaks(string settings, bool fullSpeed, bool treeBroken, bool creatureKilled)
        {
            // Seated without a Cruise Speed line, the car keeps the default 8 m/s cruise. In the
            // second row that is below a Smash Speed of 9, so nothing breaks; driven at full speed
            // in the third row, both break.
            FlintstoneCar car = Seated(Quick + settings);
            // The tree stands left of the path and the boar right of it, both 14 m ahead, just
            // clear of the body.
            TreeBase tree = Thing<TreeBase>("Beech1", Ahead(car, 14f, -1f, 0.3f), new Vector3(0.6f, 6f, 0.6f));
            Character boar = World.AddCreature("Boar", Ahead(car, 14f, 1f, 0.3f), 50f);

            Drive(car, 2.5f, fullSpeed);

            Assert.Equal(treeBroken, tree == null);
            Assert.Equal(creatureKilled, boar.IsDead());
        }

        [Fact]
        public void SmashCooldown_EachThingTwiceASecond_RocksByTheColliderHit()
        {
            FlintstoneCar car = Seated(Quick + "Cruise Speed = 5\n");
            // Two low parts side by side each, too tough to break.
            T Tough<T>(float z) where T : Breakable
            {
                // Each thing has two 0.6 m wide boxes side by side, centred at -0.4 and +0.4, 1.4
                // m deep.
                T thing = Thing<T>(typeof(T).Name, Ahead(car, z), new Vector3(0.6f, 0.45f, 1.4f));
                thing.GetComponent<BoxCollider>().center = new Vector3(-0.4f, 0.225f, 0f);
                BoxCollider part = thing.gameObject.AddComponent<BoxCollider>();
                part.size = new Vector3(0.6f, 0.45f, 1.4f);
                part.center = new Vector3(0.4f, 0.225f, 0f);
                thing.m_health = 100000f;
                return thing;
            }
            TreeBase tree = Tough<TreeBase>(6f);
            MineRock rock = Tough<MineRock>(12f);

            Drive(car, 3.5f);

            // In the 2 m deep sweep box for about 0.7 s, swept every 0.1 s: struck at 0 and 0.5 s only.
            Assert.True(car.transform.position.z > 14f);
            // The tree counts once per sweep, so twice. The rock counts per collider hit: two
            // boxes × two sweeps = 4.
            Assert.Equal(2, tree.Hits.Count);
            Assert.Equal(4, rock.Hits.Count);
        }
    }
}
