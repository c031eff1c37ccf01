using UnityEngine;

namespace YabbaDabbaDoo.Car;

// Stands in for a seat's Chair: hovering names the car, and using the seat is passed on to the car.
internal class CarSeat : MonoBehaviour, Hoverable, Interactable
{
  public FlintstoneCar m_car;
  public int m_seat;

  /// <summary>
  /// With no car, hovering shows nothing.
  /// </summary>
  public string GetHoverName() => m_car ? m_car.GetHoverName() : "";
  public string GetHoverText() => m_car ? m_car.SeatHoverText(m_seat) : "";

  /// <summary>
  /// With no car, using the seat does nothing and returns false.
  /// </summary>
  public bool Interact(Humanoid user, bool hold, bool alt) => m_car && m_car.InteractSeat(user, hold, m_seat);

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

  public float GetHoverOffset() => 0f;
}
