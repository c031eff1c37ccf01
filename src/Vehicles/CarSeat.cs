/*
 * Passes hover and interaction calls from a seat object on to its linked car, adding the seat
 * index for hover text and interaction. With no car linked, the text is empty and actions return
 * false.
 */
using UnityEngine;

namespace YabbaDabbaDoo.Vehicles
{
    internal class CarSeat : MonoBehaviour, Hoverable, Interactable
    {
        public FlintstoneCar m_car;
        public int m_seat;

        public string GetHoverName()
        {
            return m_car ? m_car.GetHoverName() : "";
        }

        public string GetHoverText()
        {
            return m_car ? m_car.SeatHoverText(m_seat) : "";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return m_car && m_car.InteractSeat(user, hold, m_seat, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return m_car && m_car.UseItem(user, item);
        }

        public float GetHoverOffset() { return 0; }
    }
}
