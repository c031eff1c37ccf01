/*
 * Each frame Tick takes the current driver and seat, looks up each arm's three bones whenever the
 * driver changes, works out a hand target on the steering wheel for each side, and hands it to
 * Reach. Reach is a two-bone solve: it sets the elbow bend to match the distance to the target,
 * swings the shoulder to aim the hand at it, then rolls the arm so the elbow points toward a hint.
 * The bone lookups and the blend weight are state kept between calls for the same driver.
 */
using UnityEngine;

namespace YabbaDabbaDoo.Vehicles
{
    /// <summary>
    /// Reaches a seated driver's arms out to the wheel, both hands on the grips or on the rim.
    /// </summary>
    /// <remarks>
    /// Rotates the upper and lower arm bones so the hands land on the wheel, blending in over about a
    /// third of a second after a new driver sits down.
    /// </remarks>
    internal sealed class DriverArms
    {
        private const float GripAngle = 60f;

        private readonly FlintstoneCar m_car;
        private Player m_player;
        private Transform[] m_left;
        private Transform[] m_right;
        private float m_weight;

        internal DriverArms(FlintstoneCar car)
        {
            m_car = car;
        }

        internal void Tick(Player driver, Transform seat)
        {
            // Any change of driver, including to or from null, restarts the blend from zero and
            // drops the old bones, so nothing is ever applied to a previous driver's skeleton.
            if (driver != m_player)
            {
                m_player = driver;
                m_weight = 0f;
                m_left = m_right = null;
                if (driver != null)
                {
                    m_left = Bones(driver, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
                        HumanBodyBones.LeftHand, "LeftArm", "LeftForeArm", "LeftHand");
                    m_right = Bones(driver, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
                        HumanBodyBones.RightHand, "RightArm", "RightForeArm", "RightHand");
                }
            }

            // Without both arms or a wheel the frame is skipped, and the weight stays where it
            // was.
            if (m_player == null || m_left == null || m_right == null || m_car.m_steeringWheel == null)
            {
                return;
            }

            m_weight = Mathf.MoveTowards(m_weight, 1f, Time.deltaTime * 3f);

            Transform player = m_player.transform;
            // Body keeps a target's offset from the seat, turned by the difference between player
            // and seat rotation, and places it at the player's root, so the hands land where the
            // wheel sits relative to the seat even if the root is not exactly on it.
            Quaternion toBody = player.rotation * Quaternion.Inverse(seat.rotation);
            Vector3 seatPos = seat.position;
            Vector3 rootPos = player.position;
            Vector3 Body(Vector3 world) { return rootPos + toBody * (world - seatPos); }

            Transform body = m_car.transform;
            Transform wheel = m_car.m_steeringWheel;

            // The wheel's own plane, whatever its local axes.
            Vector3 normal = wheel.TransformDirection(m_car.m_steeringAxis).normalized;
            Vector3 up = Vector3.ProjectOnPlane(wheel.up, normal).normalized;
            Vector3 right = Vector3.Cross(up, normal).normalized;
            // Flipping to agree with the wheel's own right makes side -1, the left hand, land on
            // the left of the rim.
            if (Vector3.Dot(right, wheel.right) < 0f)
            {
                right = -right;
            }

            float rim = m_car.m_steeringRim * body.lossyScale.x;
            // At 60 degrees each hand sits sin 60, about 0.87 of the rim, out to its side and cos
            // 60, half the rim, up. With a rim of 0.2 that is 0.173 sideways and 0.1 up.
            float sinA = Mathf.Sin(Mathf.Deg2Rad * GripAngle);
            float cosA = Mathf.Cos(Mathf.Deg2Rad * GripAngle);

            // Just in front of the wheel's face.
            Vector3 wheelAt = wheel.position + normal * 0.06f;
            for (int h = 0; h < 2; h++)
            {
                float side = h == 0 ? -1f : 1f;
                // Set grips, in the wheel's local space with index 0 for the left hand, are used
                // only when exactly two are given.
                Vector3 hand = m_car.m_grips != null && m_car.m_grips.Length == 2
                    ? wheel.TransformPoint(m_car.m_grips[h])
                    : wheelAt + (right * (side * sinA) + up * cosA) * rim;
                // The hint points down and out to the hand's own side, turned into the body's
                // frame like the target.
                Vector3 elbowHint = toBody * (-body.up + body.right * (side * 0.6f));
                Reach(h == 0 ? m_left : m_right, Body(hand), elbowHint, m_weight);
            }
        }

        private static void Reach(Transform[] arm, Vector3 target, Vector3 elbowHint, float weight)
        {
            Transform shoulder = arm[0];
            Transform elbow = arm[1];
            Transform hand = arm[2];

            Quaternion shoulder0 = shoulder.localRotation;
            Quaternion elbow0 = elbow.localRotation;
            Vector3 a = shoulder.position;
            Vector3 b = elbow.position;
            Vector3 c = hand.position;
            float upper = (b - a).magnitude;
            float lower = (c - b).magnitude;
            if (upper < 0.01f || lower < 0.01f)
            {
                return;
            }

            // With an upper arm of 0.3 and a lower of 0.25, reach is held between 0.06 and 0.5495,
            // so the cosine stays in range and the arm never locks fully straight.
            float reach = Mathf.Clamp((target - a).magnitude, Mathf.Abs(upper - lower) + 0.01f,
                (upper + lower) * 0.999f);
            float elbowAngle = Mathf.Acos(Mathf.Clamp(
                (upper * upper + lower * lower - reach * reach) / (2f * upper * lower), -1f, 1f)) * Mathf.Rad2Deg;
            float held = Vector3.Angle(a - b, c - b);

            // The bend axis comes from the arm as it is; a straight arm has none, so the plane of
            // target and hint is used instead.
            Vector3 axis = Vector3.Cross(b - a, c - b);
            if (axis.sqrMagnitude < 1e-6f)
            {
                axis = Vector3.Cross(target - a, elbowHint);
            }

            axis.Normalize();

            // The axis's sign is not known, so both turns are tried and the one leaving the hand
            // nearer the wanted distance from the shoulder is kept.
            Quaternion turn = elbow.rotation;
            elbow.rotation = Quaternion.AngleAxis(held - elbowAngle, axis) * turn;
            float gap = Mathf.Abs((hand.position - a).magnitude - reach);
            elbow.rotation = Quaternion.AngleAxis(elbowAngle - held, axis) * turn;
            if (Mathf.Abs((hand.position - a).magnitude - reach) > gap)
            {
                elbow.rotation = Quaternion.AngleAxis(held - elbowAngle, axis) * turn;
            }

            // The elbow has already set the distance, so turning the shoulder alone brings the
            // hand onto the target.
            shoulder.rotation = Quaternion.FromToRotation(hand.position - a, target - a) * shoulder.rotation;

            // Roll about the shoulder-to-target line, so the elbow bends toward the hint.
            Vector3 toTarget = (target - a).normalized;
            Vector3 bend = Vector3.ProjectOnPlane(elbow.position - a, toTarget);
            Vector3 want = Vector3.ProjectOnPlane(elbowHint, toTarget);
            if (bend.sqrMagnitude > 1e-6f && want.sqrMagnitude > 1e-6f)
            {
                shoulder.rotation =
                    Quaternion.AngleAxis(Vector3.SignedAngle(bend, want, toTarget), toTarget) * shoulder.rotation;
            }

            // Below full weight the result is blended back toward the rotations the bones had on
            // entry.
            if (weight < 1f)
            {
                shoulder.localRotation = Quaternion.Slerp(shoulder0, shoulder.localRotation, weight);
                elbow.localRotation = Quaternion.Slerp(elbow0, elbow.localRotation, weight);
            }
        }

        private static Transform[] Bones(Player player, HumanBodyBones upper, HumanBodyBones lower,
            HumanBodyBones hand, string upperName, string lowerName, string handName)
        {
            Animator animator = player.GetComponentInChildren<Animator>();
            Transform[] found = new Transform[3];
            if (animator != null && animator.isHuman)
            {
                found[0] = animator.GetBoneTransform(upper);
                found[1] = animator.GetBoneTransform(lower);
                found[2] = animator.GetBoneTransform(hand);
            }

            // If any humanoid bone is missing, all three are looked up again by name, and the arm
            // is used only when all three are found.
            if (found[0] == null || found[1] == null || found[2] == null)
            {
                found[0] = Find(player.transform, upperName);
                found[1] = Find(player.transform, lowerName);
                found[2] = Find(player.transform, handName);
            }

            return found[0] != null && found[1] != null && found[2] != null ? found : null;
        }

        /// <summary>
        /// Depth first in child order, returning the first match; the parent itself is never
        /// compared.
        /// </summary>
        private static Transform Find(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child;
                }

                Transform deeper = Find(child, name);
                if (deeper != null)
                {
                    return deeper;
                }
            }

            return null;
        }
    }
}
