namespace SoapBox
{
    /// <summary>The buttons and the mouse the machine reads. They are kept as
    /// held state, and rising edges are collected until the game reads them.</summary>
    internal sealed class Controls
    {
        /// <summary>
        /// Positions of the bits in Held and Pressed, in the same order as Names.
        /// </summary>
        public const int Left = 0, Right = 1, Up = 2, Down = 3, A = 4, B = 5, Count = 6;

        public static readonly string[] Names = { "left", "right", "up", "down", "a", "b" };

        public int Held;      // bit set = held, bit reset = up
        public int Pressed;   // rising edges since the game last read them

        // The mouse: its position, its buttons as bits, and the wheel added up
        // between reads.
        public int MouseX, MouseY;
        public int MouseHeld;     // bit set = held
        public int MousePressed;  // rising edges since the game last read them
        public float Wheel;       // accumulated since the game's last read

        /// <summary>
        /// Pressed collects bits that went from up to held, and they stay set until the game clears
        /// them.
        /// </summary>
        public void SetHeld(int held) { Pressed |= held & ~Held; Held = held; }

        // The wheel is added up between reads, so no turn is lost.
        public void SetMouse(int x, int y, int held, float wheel)
        {
            MouseX = x;
            MouseY = y;
            MousePressed |= held & ~MouseHeld;
            MouseHeld = held;
            Wheel += wheel;
        }

        /// <summary>
        /// Clears the buttons, the edges and the wheel, but keeps the mouse position.
        /// </summary>
        public void Release() { Held = 0; Pressed = 0; MouseHeld = 0; MousePressed = 0; Wheel = 0f; }
    }
}
