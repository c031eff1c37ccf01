/*
 * Exercises moving a built car with the U key. U picks the car up, the mouse wheel turns it in
 * 22.5° steps, attack puts it down at the aimed spot, and block or U again leaves it where it was.
 * Other tests check the refusals at pick-up and at put-down, that attack, block and the wheel stay
 * away from the game while a move runs, and how it works alongside a real or a changed Easy
 * Relocate plug-in. The helpers build and pick up, tap one key for a single frame, and aim before
 * attacking.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EasyRelocate;
using UnityEngine;
using Xunit;
using YabbaDabbaDoo.Patches;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    public class MoverTests
    {
        // The local player stands at the origin facing +z; the car is built 2.2 m to their right.
        private static readonly Vector3 Spot = new Vector3(0f, 0f, 6f);

        /// <summary>
        /// Builds the car beside the player and taps the move key while looking at it.
        /// </summary>
        private static FlintstoneCar PickUp()
        {
            FlintstoneCar car = Host.Build();
            World.Look(car.gameObject);
            Key(KeyCode.U);
            return car;
        }

        /// <summary>
        /// A tap followed by one frame, so the press is handled before the test checks anything.
        /// </summary>
        private static void Key(KeyCode key)
        {
            Engine.Tap(key);
            Engine.Frame();
        }

        // Aims at the spot, lets the ghost follow, then attacks.
        private static void PutDown(Vector3 at)
        {
            World.Aim(at);
            Engine.Run(0.1f);
            Key(KeyCode.Mouse0);
        }

        private static string LastMessage => Host.Me.m_messages.LastOrDefault();

        [Fact]
        public void MoveKey_PicksTheCarUp_TheWheelTurnsIt_AttackPutsItDownThere()
        {
            Host.Start();
            FlintstoneCar car = PickUp();
            Assert.True(CarMover.Active);
            Key(KeyCode.U);                       // the key again leaves it where it was
            Assert.False(CarMover.Active);
            Assert.Equal("Car left where it was", LastMessage);

            Key(KeyCode.U);
            Engine.Scroll(0.1f);
            // Two frames of 0.1 each turn two notches, 45°.
            Engine.Frame();
            Engine.Scroll(0.1f);
            Engine.Frame();
            PutDown(Spot);
            Engine.Run(0.5f);

            Assert.False(CarMover.Active);
            Assert.Equal("Car moved", LastMessage);
            // Only the horizontal position is compared, since the put-down height follows the
            // ground.
            Assert.True(Vector3.Distance(new Vector3(car.transform.position.x, 0f, car.transform.position.z), Spot) < 0.1f);
            Assert.Equal(45f, car.transform.eulerAngles.y, 0.5f);
        }

        [Fact]
        public void WhileMoving_AttackAndBlockSwingNothing_AndOnlyTheMoverReadsTheWheel()
        {
            Host.Start();
            PickUp();
            Engine.Scroll(0.3f);
            // While the car is held, the game sees no wheel input.
            Assert.Equal(0f, ZInput.GetMouseScrollWheel());
            // The spot at 30 m is out of reach, so the attack is refused with a message and the
            // move stays active.
            PutDown(new Vector3(0f, 0f, 30f));    // out of reach: answered, the move goes on
            Assert.True(CarMover.Active);
            Key(KeyCode.Mouse1);                  // block leaves it
            Assert.False(CarMover.Active);
            // Neither the attack nor the block was passed on to the player.
            Assert.Equal(0, Host.Me.m_attacks);
            Assert.Equal(0, Host.Me.m_blocks);

            Engine.Scroll(0.3f);
            // Once the move has ended, the wheel reaches the game again.
            Assert.Equal(0.3f, ZInput.GetMouseScrollWheel());
            Engine.Run(0.6f);                     // the click's quiet time is over
            Key(KeyCode.Mouse0);
            Assert.Equal(1, Host.Me.m_attacks);
        }

        // A plug-in under Easy Relocate's id without the members the add-on reaches for.
        [BepInPlugin(EasyRelocateCompat.Guid, "EasyRelocate", "9.0.0")]
        public class ChangedEasyRelocate : BaseUnityPlugin
        {
        }

        [Fact]
        public void EasyRelocate_NeverTakesTheCar_AndStartsNothingWhileTheCarIsMoved()
        {
            Host.Start(easyRelocate: true);
            // The add-on logs that it detected Easy Relocate.
            Assert.True(Host.Logged("Easy Relocate found"));
            FlintstoneCar car = Host.Build();
            // A workbench gives Easy Relocate a piece it is allowed to take.
            GameObject bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), new Vector3(-3f, 0f, 3f), Quaternion.identity);
            var relocate = Chainloader.PluginInfos[EasyRelocateCompat.Guid].Instance.GetComponent<RelocateController>();

            // The car is never a relocatable piece, so pressing G while looking at it leaves
            // combat input unsuppressed.
            Assert.False(RelocateUtils.IsRelocatablePiece(car.GetComponent<Piece>()));
            World.Look(car.gameObject);
            Key(KeyCode.G);
            Assert.False(RelocateController.ShouldSuppressCombatInput);

            Key(KeyCode.U);
            Assert.True(CarMover.Active);
            World.Look(bench);
            // While the car is being moved, Easy Relocate cannot begin a relocation.
            Assert.False(relocate.TryBeginRelocate());
            Key(KeyCode.U);
            // After the quiet time that follows leaving the move, relocation is allowed again.
            Engine.Run(0.6f);
            Assert.True(relocate.TryBeginRelocate());

            // While Easy Relocate holds a piece the move key picks nothing up.
            World.Look(car.gameObject);
            // With Easy Relocate holding the workbench, U at the car starts nothing.
            Key(KeyCode.U);
            Assert.False(CarMover.Active);
        }

        [Fact]
        public void EasyRelocate_AbsentIsQuiet_AndAChangedOneIsWarnedOf()
        {
            Host.Start();
            // With no Easy Relocate loaded, no log line names it.
            Assert.DoesNotContain(Jotunn.Logger.Lines, line => line.Contains("Easy Relocate"));

            // The hook loads the stub under Easy Relocate's id, and the warning names its version.
            Host.Start(plugin: _ => Chainloader.LoadPlugin(typeof(ChangedEasyRelocate), typeof(ChangedEasyRelocate).Assembly.Location));
            Assert.True(Host.Logged("Easy Relocate 9.0.0 has changed"));
        }

        [Fact]
        public void PickUp_IsRefusedInUse_TooFar_InAWard_OrWhenNotAllowed()
        {
            Host.Start();
            FlintstoneCar car = Host.Build();
            World.Look(car.gameObject);

            Player other = World.AddPlayer("Other", new Vector3(4f, 0f, 0f), false);
            World.Look(car.gameObject, other);
            // The other player's interact seats them, so a pick-up is refused with "In use"; the
            // second interact stands them up.
            World.Interact(other);
            Key(KeyCode.U);
            Assert.Equal("In use", LastMessage);
            World.Interact(other);

            // At 7 m away the pick-up is too far.
            Host.Me.transform.position = new Vector3(-7f, 0f, 0f);
            Key(KeyCode.U);
            Assert.Equal("Too far", LastMessage);
            Host.Me.transform.position = Vector3.zero;

            // A ward the player has no access to blocks the pick-up.
            PrivateArea ward = World.SetWard(car.transform.position, 5f, access: false);
            Key(KeyCode.U);
            Assert.Equal("Private zone", LastMessage);
            Object.DestroyImmediate(ward.gameObject);

            // With moving turned off, the hover drops "Move" and the key does nothing.
            MainConfig.allowMoving.Value = false;
            Assert.DoesNotContain("Move", World.HoverText());
            Key(KeyCode.U);
            Assert.False(CarMover.Active);
            MainConfig.allowMoving.Value = true;

            Key(KeyCode.U);
            Assert.True(CarMover.Active);
            // Someone taking a seat while it is held ends the move.
            World.Interact(other);
            Engine.Frame();
            Assert.False(CarMover.Active);
            Assert.Equal("Car left where it was", LastMessage);
        }

        [Fact]
        public void PutDown_IsAnsweredAndTheMoveGoesOn_WhereTheCarDoesNotFit()
        {
            Host.Start();
            FlintstoneCar car = PickUp();
            Vector3 start = car.transform.position;

            // Each refusal must keep the move going, answer "Invalid placement" and leave the car
            // where it started.
            void Refused(Vector3 at, string why)
            {
                PutDown(at);
                Assert.True(CarMover.Active, why);
                Assert.Equal("Invalid placement", LastMessage);
                Assert.True(Vector3.Distance(start, car.transform.position) < 0.1f, why);
            }

            // 14 m is beyond the placement reach.
            Refused(new Vector3(0f, 0f, 14f), "too far");

            PrivateArea ward = World.SetWard(Spot, 3f, access: false);
            Refused(Spot, "ward");
            Object.DestroyImmediate(ward.gameObject);

            Vector3 ruins = new Vector3(-4f, 0f, 6f);
            World.SetNoBuild(ruins, 1f);
            Refused(ruins, "no build");

            // A static_solid box stands just ahead of the spot and overlaps where the car would
            // go.
            var rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
            rock.transform.position = Spot + new Vector3(0f, 1f, 1f);
            rock.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            Refused(Spot, "rock");
            Object.DestroyImmediate(rock);

            TerrainCollider ground = World.Ground.GetComponent<TerrainCollider>();
            // Height rises 0.7 m per metre past z = 3 (atan 0.7 ≈ 35°), so the ground at z = 6 is
            // 2.1 m up.
            ground.Height = (x, z) => Mathf.Max(0f, z - 3f) * 0.7f;    // 35 degrees up ahead
            Refused(new Vector3(0f, 2.1f, 6f), "slope");
            ground.Height = null;

            // Once every obstacle is removed, the same spot is accepted.
            PutDown(Spot);
            Assert.False(CarMover.Active);
            Assert.Equal("Car moved", LastMessage);
        }

        [Theory]
        [InlineData(45f, 0.23f)]              // one frame: two notches, the rest carried
        [InlineData(67.5f, 0.23f, 0.03f)]     // the carried rest and a little more make a third
        [InlineData(0f, 0.04f)]               // under half a notch turns nothing
        [InlineData(22.5f, 0.04f, 0.04f)]     // two small turns add up to one
        [InlineData(337.5f, -0.1f)]           // the other way
        public void TheWheel_TurnsTheCarInSteps(float yaw, params float[] frames)
        {
            Host.Start();
            FlintstoneCar car = PickUp();
            // Each array entry is one frame's scroll; a remainder under a notch carries over to
            // the next frame, and half a notch or more rounds up.
            foreach (float turn in frames)
            {
                Engine.Scroll(turn);
                Engine.Frame();
            }
            PutDown(Spot);
            // Checked within 0.5°; a turn the other way wraps round, so −22.5° reads as 337.5°.
            Assert.Equal(yaw, car.transform.eulerAngles.y, 0.5f);
        }
    }
}
