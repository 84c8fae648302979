using System.Collections.Generic;
using System.Text;

namespace SoapBox
{
    /// <summary>Everything the machine said since the editor's last frame.</summary>
    internal sealed class EditorInput
    {
        public readonly StringBuilder Text = new StringBuilder();
        public readonly List<EditKey> Keys = new List<EditKey>();
        public bool Shift, Ctrl;
        public bool Copy, Cut, Paste, Undo, Redo, SelectAll;

        /// <summary>The mouse and the state of its button in this frame. The wheel
        /// is how far it turned since the last frame, with up being positive.</summary>
        public int MouseX, MouseY;
        public bool MouseDown, MouseHeld, MouseUp;
        public int Clicks;
        public float Wheel;

        /// <summary>The text to paste, delivered with the frame that asked for it.</summary>
        public string Clipboard = "";

        public double Now;

        /// <summary>Whether this frame carried any typing or editing command.</summary>
        public bool Typed { get { return Text.Length > 0 || Keys.Count > 0 || Copy || Cut || Paste || Undo || Redo || SelectAll; } }

        /// <summary>
        /// Now and the mouse position keep their last values.
        /// </summary>
        public void Clear()
        {
            Text.Clear();
            Keys.Clear();
            // The mouse button flags and the wheel hold only for one frame, so they are reset with
            // the rest.
            Shift = Ctrl = Copy = Cut = Paste = Undo = Redo = SelectAll = false;
            Clipboard = "";
            MouseDown = MouseHeld = MouseUp = false;
            Clicks = 0;
            Wheel = 0f;
        }
    }
}
