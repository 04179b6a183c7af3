/*
 * Holds one frame's input: movement flags, pointer position and the left mouse button.
 */
using System.Drawing;

namespace PsiKeepers
{
    public class Controls
    {
        public bool plr_move_up;
        public bool plr_move_down;
        public bool plr_move_left;
        public bool plr_move_right;
        public PointF mouse_pos;
        public bool mouse_left;

        public Controls()
        {
            Reset();
        }

        public void Reset()
        {
            plr_move_up    = false;
            plr_move_down  = false;
            plr_move_left  = false;
            plr_move_right = false;
            // This parks the pointer far off screen, so PSI distance checks find nothing nearby.
            mouse_pos      = new PointF(-1000, -1000);
            mouse_left     = false;
        }
    }
}
