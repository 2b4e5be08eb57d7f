/*
 * The payload of a roster entry dragged onto the map: the dragged player's ID.
 */
namespace Win32
{
    public class PlayerRosterDrag
    {
        public string PlayerID { get; set; }
    }
}
