/*
 * Holds a public delegate field that subscribers use to receive collision-enter notifications.
 */
using System;
using RalraDor.Metaverse.FakeUnity;

public class DoorOpenSwitchScript : MonoBehaviour
{
    public EventHandler<EventArgs> CollisionEnters;
}
